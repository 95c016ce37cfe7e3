/*
 * Lets a bool control select an enum value: it is checked when the bound value equals the
 * parameter, and checking it writes the parameter back.
 */
using System.Globalization;
using System.Windows.Data;

namespace UILib.Converters
{
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value.Equals(true) ? parameter : Binding.DoNothing;
        }
    }
}
