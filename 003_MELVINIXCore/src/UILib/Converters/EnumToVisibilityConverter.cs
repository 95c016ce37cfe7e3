/*
 * Maps a bound enum to one of two Visibility values set in XAML. It tests the value against the
 * converter parameter first as a flag and then by plain equality, and it can be used inline as a
 * markup extension.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace UILib.Converters
{
    public class EnumToVisibilityConverter : MarkupExtension, IValueConverter
    {
        [DefaultValue(Visibility.Visible)]
        public Visibility WhenTrue { get; set; } = Visibility.Visible;

        [DefaultValue(Visibility.Collapsed)]
        public Visibility WhenFalse { get; set; } = Visibility.Collapsed;

        public override object ProvideValue(IServiceProvider serviceProvider) {
            return this;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // HasFlag is true when every bit of the parameter is set in the value, e.g. Read|Write
            // against Write. A zero-valued parameter always matches, and enums of different types
            // make HasFlag throw.
            if (value is Enum enumValue && parameter is Enum paramEnum && enumValue.HasFlag(paramEnum))
            {
                return WhenTrue;
            }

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
