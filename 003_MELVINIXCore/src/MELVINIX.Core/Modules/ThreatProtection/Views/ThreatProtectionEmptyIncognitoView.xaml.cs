/*
 * WPF user control that loads its markup and exposes three dependency properties, two strings and
 * a Style, that a parent can set or bind to customize the displayed content. Nothing in this class
 * reads them or reacts when they change.
 */
using System.Windows;
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    public partial class ThreatProtectionEmptyIncognitoView : UserControl
    {
        public ThreatProtectionEmptyIncognitoView()
        {
            InitializeComponent();
        }

        #region TitleKey Property (string key for localized title)
        /// <summary>
        /// Registered with nameof so the registered name matches the CLR wrapper; no metadata is
        /// given, so the default is null.
        /// </summary>
        public static readonly DependencyProperty TitleKeyProperty =
            DependencyProperty.Register(nameof(TitleKey), typeof(string), typeof(ThreatProtectionEmptyIncognitoView));

        /// <summary>
        /// WPF sets dependency properties from markup and bindings without calling this wrapper, so
        /// logic added to the setter would not run in those cases.
        /// </summary>
        public string TitleKey
        {
            get => (string)GetValue(TitleKeyProperty);
            set => SetValue(TitleKeyProperty, value);
        }
        #endregion

        #region DescriptionKey Property (string key for localized description)
        /// <summary>
        /// Same pattern as TitleKeyProperty: no metadata, so the value is null until set.
        /// </summary>
        public static readonly DependencyProperty DescriptionKeyProperty =
            DependencyProperty.Register(nameof(DescriptionKey), typeof(string), typeof(ThreatProtectionEmptyIncognitoView));

        public string DescriptionKey
        {
            get => (string)GetValue(DescriptionKeyProperty);
            set => SetValue(DescriptionKeyProperty, value);
        }
        #endregion

        #region IconStyle Property (style for the icon)
        /// <summary>
        /// Holds a whole Style object rather than a key, defaulting to null when not set.
        /// </summary>
        public static readonly DependencyProperty IconStyleProperty =
            DependencyProperty.Register(nameof(IconStyle), typeof(Style), typeof(ThreatProtectionEmptyIncognitoView));

        public Style IconStyle
        {
            get => (Style)GetValue(IconStyleProperty);
            set => SetValue(IconStyleProperty, value);
        }
        #endregion
    }
}
