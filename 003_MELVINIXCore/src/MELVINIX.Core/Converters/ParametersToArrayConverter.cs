/*
 * Multi-binding converter that returns a shallow copy of the incoming values array rather than the
 * array itself. Null input returns null, and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MELVINIX.Core.Converters;

public class ParametersToArrayConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        return values?.Clone();
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
