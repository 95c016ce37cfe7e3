/*
 * Works the reverse way of the usual converter. Convert turns a Visibility into a bool, and
 * ConvertBack turns a bool into Visible or Collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace CyviNor.Converters
{
    [MarkupExtensionReturnType(typeof(IValueConverter))]
    public class TwoWayBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Hidden and Collapsed both give false. Both directions unbox without checks, so null
            // or a mistyped value throws.
            return (Visibility)value == Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
