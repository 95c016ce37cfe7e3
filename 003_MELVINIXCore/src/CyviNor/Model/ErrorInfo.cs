/*
 * Bindable description of an error screen, made of title and description keys, an image style and
 * a set of actions. The image style falls back to the InformationLabel application resource
 * whenever no key is given. Reset puts every action back into its idle state.
 */
using MELVINIX.Common.Bindings;
using Prism.Mvvm;
using System.Collections.Generic;
using System.Windows;
using UILib.Utils;

namespace CyviNor.Model
{
    public class ErrorInfo : BindableProperty
    {
        #region Fields
        private readonly Style _defaultImageStyle;
        private readonly string _imageStyleKey = "InformationLabel";
        #endregion

        #region Constructor
        public ErrorInfo()
        {
            // Load default style to use to display error info image
            _defaultImageStyle = ResourceHelper.GetApplicationResource<Style>(_imageStyleKey);
            // Goes through the setter, so ImageStyle is resolved at construction as well.
            ImageStyleKey = _imageStyleKey;
        }
        #endregion

        #region Properties
        public string TitleKey { get => Get(nameof(TitleKey), (string)null); set => Set(value); }
        public string DescriptionKey { get => Get(nameof(DescriptionKey), (string)null); set => Set(value); }
        public string ImageStyleKey
        {
            get => Get(nameof(ImageStyleKey), (string)null);
            // Use default style if the given style key is null
            set 
            { 
                // A null key is stored as the default key, while an empty key is stored as is;
                // both show the default style.
                Set(value ?? _imageStyleKey);
                ImageStyle = !string.IsNullOrEmpty(value) ? ResourceHelper.GetApplicationResource<Style>(value) : _defaultImageStyle;
            }
        }
        public Style ImageStyle { get => Get(nameof(ImageStyle), (Style)null); set => Set(value); }
        public IEnumerable<ErrorAction> Actions { get => Get(nameof(Actions), (IEnumerable<ErrorAction>)null); set => Set(value); }

        /// <summary>
        /// These are computed from the current values each time they are read.
        /// </summary>
        public bool HasImage => ImageStyle != null;
        public bool HasDescription => DescriptionKey != null;
        public bool HasTitle => TitleKey != null;
        #endregion

        #region Methods
        public void Reset()
        {
            // Clears the busy flags and message keys so the actions can run again; Actions must be
            // set before calling.
            foreach(var action in Actions)
            {
                action.IsBusy = false;
                action.ErrorMessageKey = null;
            }
        }
        #endregion
    }
}
