using System;
using System.Globalization;
using System.Windows.Data;

namespace UILib.Converters
{
    /// <summary>
    /// The value's text (an enum value's name), e.g. for a command that takes a string parameter.
    /// </summary>
    public class ToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
