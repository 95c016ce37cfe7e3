/*
 * Computes a horizontal offset for a toggle switch thumb from a width: half the width minus 7,
 * negated when IsReversed is set, and 0 for widths of 20 or less.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace CyviNor.Converters
{
    public class ToggleSwitchOffsetConverter : IValueConverter
    {
        public bool IsReversed { get; set; } = false;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value is unboxed directly, so a value that is not a double throws. For example,
            // width 40 gives 13, or -13 when reversed.
            var width = (double)value;
            return width > 20 ? IsReversed ? -(width / 2 - 7) : width / 2 - 7 : 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
