/*
 * Chooses between two Styles set in XAML by comparing the bound value with the converter
 * parameter. ProvideValue hands back the instance so the converter can be declared inline.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace UILib.Converters
{
    public class EnumToStyleConverter : MarkupExtension, IValueConverter
    {
        public Style? WhenTrue { get; set; }

        public Style? WhenFalse { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            return this;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value yields null here, and the switch sends null to WhenFalse just like a
            // non-match.
            bool? result = value?.Equals(parameter);

            return result switch
            {
                true => WhenTrue,
                _ => WhenFalse,
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
