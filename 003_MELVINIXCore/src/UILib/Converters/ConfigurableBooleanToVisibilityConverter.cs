/*
 * Maps a bound bool to one of two Visibility values that can be set in XAML. ProvideValue returns
 * the instance itself, so the converter can be declared inline as a markup extension.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace UILib.Converters
{
    public class ConfigurableBooleanToVisibilityConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// There is no initializer here, so the property starts at the enum default, Visible, which
        /// matches the attribute.
        /// </summary>
        [DefaultValue(Visibility.Visible)]
        public Visibility WhenTrue { get; set; }

        [DefaultValue(Visibility.Collapsed)]
        public Visibility WhenFalse { get; set; } = Visibility.Collapsed;

        public override object ProvideValue(IServiceProvider serviceProvider) {
            return this;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
            {
                return b ? WhenTrue : WhenFalse;
            }

            // Null and any value that is not a bool are treated like false.
            return WhenFalse;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // UnsetValue means no converted value, so the binding leaves the source unchanged.
            return DependencyProperty.UnsetValue;
        }
    }
}
