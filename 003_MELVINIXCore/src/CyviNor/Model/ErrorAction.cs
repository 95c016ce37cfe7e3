/*
 * A bindable button shown with an error: a label key, a style, a command to run, a busy flag, and
 * an error message or message key.
 */
using MELVINIX.Common.Bindings;
using Prism.Commands;
using Prism.Mvvm;
using System.Windows;
using UILib.Utils;

namespace CyviNor.Model
{
    public class ErrorAction : BindableProperty
    {
        public bool IsBusy { get => Get(nameof(IsBusy), false); set => Set(value); }
        public string LabelKey { get => Get(nameof(LabelKey), (string)null); set => Set(value); }
        public string StyleKey
        {
            get => Get(nameof(StyleKey), (string)null);
            set
            {
                // Setting the key also resolves the matching Style through ResourceHelper; a null
                // or empty key clears ButtonStyle.
                Set(value);
                ButtonStyle = !string.IsNullOrEmpty(value) ? ResourceHelper.GetStyle(value) : null;
            }
        }
        public Style ButtonStyle { get => Get(nameof(ButtonStyle), (Style)null); set => Set(value); }
        public DelegateCommand Action { get; set; }
        public string ErrorMessage { get => Get(nameof(ErrorMessage), (string)null); set => Set(value); }
        public string ErrorMessageKey { get => Get(nameof(ErrorMessageKey), (string)null); set => Set(value); }
    }
}
