using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace UILib.Converters
{
    /// <summary>
    /// Converts a boolean to one of two values of <typeparamref name="T"/>: <see cref="True"/> for true, <see cref="False"/> otherwise.
    /// </summary>
    public class BooleanToTypeConverter<T> : IValueConverter
    {
        public BooleanToTypeConverter(T trueValue, T falseValue)
        {
            True = trueValue;
            False = falseValue;
        }

        public T True { get; set; }

        public T False { get; set; }

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool flag && flag ? True : False;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is T typedValue && EqualityComparer<T>.Default.Equals(typedValue, True);
        }
    }
}
