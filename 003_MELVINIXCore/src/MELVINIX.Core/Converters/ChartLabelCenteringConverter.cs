using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MELVINIX.Core.Converters;

/// <summary>
/// Converts a double value into a Thickness value that offsets a chart label by half of the value.
/// </summary>
public class ChartLabelCenteringConverter : IValueConverter
{
    /// <summary>
    /// One-way converter: a label of height 20 gets a left margin of -10. A non-double value gives
    /// zero thickness.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double actualLabelHeight)
        {
            var halfHeight = -actualLabelHeight * 0.5;
            return new Thickness(halfHeight, 0, 0, 0);
        }

        return new Thickness(0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
