/*
 * Two-way converter between a Thickness and a pixel GridLength. Convert uses the shared side value
 * when all sides match, and otherwise the mean, so Thickness(2,0,2,0) becomes a 1-pixel length.
 * Input that is not a Thickness gives an Auto length. ConvertBack accepts only absolute (pixel)
 * lengths and turns star or Auto lengths into a zero Thickness.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace UILib.Converters
{
    public class ThicknessToGridLengthConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is Thickness thickness)
            {
                // Converts the thickness to a single average value
                double average = thickness.Left == thickness.Right && thickness.Left == thickness.Top && thickness.Top == thickness.Bottom ? thickness.Left : (thickness.Left + thickness.Right + thickness.Top + thickness.Bottom) / 4f;
                return new GridLength(average, GridUnitType.Pixel);
            }
            return new GridLength(0, GridUnitType.Auto);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is GridLength length && length.IsAbsolute)
                return new Thickness(length.Value);

            return new Thickness(0d);
        }
    }
}
