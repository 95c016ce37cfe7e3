/*
 * Fills a Format pattern with several bound values. DefaultValue is returned when any value is
 * unset or is an empty string, and also when formatting throws.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace CyviNor.Converters;

public class MultiStringFormatConverter : IMultiValueConverter
{
    public string DefaultValue { get; set; }

    public string Format { get; set; }

    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (values.Any(val => val == DependencyProperty.UnsetValue || val is string strVal && string.IsNullOrEmpty(strVal)))
        {
            // Don't attempt to format the string if bound values are missing
            return DefaultValue;
        }

        // The values array becomes the params argument, so {0} is values[0] and {1} is values[1].
        // A null Format, or a placeholder index past the array's end, throws here and is
        // swallowed.
        try
        {
            // Format the string to be displayed
            return string.Format(Format, values);
        }
        catch { }

        return DefaultValue;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) 
    {
        return new object[] { DependencyProperty.UnsetValue, DependencyProperty.UnsetValue };
    }
}
