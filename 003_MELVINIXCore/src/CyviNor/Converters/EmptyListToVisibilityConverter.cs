/*
 * Maps a list to one of two visibilities, depending on whether its item count is above a threshold
 * that can be set in XAML.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace CyviNor.Converters;

[MarkupExtensionReturnType(typeof(EmptyListToVisibilityConverter))]
public sealed class EmptyListToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// This is the threshold, and it defaults to 0. Counts at or below it count as empty.
    /// </summary>
    public int Count { get; set; }

    public Visibility EmptyValue { get; set; } = Visibility.Hidden;

    public Visibility NotEmptyValue { get; set; } = Visibility.Visible;

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is System.Collections.IList list)
        {
            // For example, with Count = 2, a list of 2 items gives EmptyValue and a list of 3
            // gives NotEmptyValue.
            return list.Count <= Count ? EmptyValue : NotEmptyValue;
        }

        // Null, and collections that do not implement IList, are treated as empty.
        return EmptyValue;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => DependencyProperty.UnsetValue;
}
