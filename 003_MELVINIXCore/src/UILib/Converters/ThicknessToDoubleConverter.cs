/*
 * Two-way converter between a Thickness and a single double. Convert returns the shared value when
 * all four sides match, and otherwise their mean: Thickness(4,8,4,8) gives 24 / 4 = 6. Input that
 * is not a Thickness gives null. ConvertBack turns a double into a uniform Thickness and anything
 * else into a zero Thickness.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace UILib.Converters
{
    public class ThicknessToDoubleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Thickness thickness)
            {
                // Converts the thickness to a single average value
                return thickness.Left == thickness.Right && thickness.Left == thickness.Top && thickness.Top == thickness.Bottom ? thickness.Left : (thickness.Left + thickness.Right + thickness.Top + thickness.Bottom) / 4f;
            }
            return null;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is double doubleValue)
                return new Thickness(doubleValue);

            return new Thickness(0d);
        }
    }
}
