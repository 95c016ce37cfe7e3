using System;
using System.Windows;
using System.Windows.Data;

namespace CyviNor.Converters;

/// <summary>
/// Multi-binding converter: [0] is the flags value under test and [1] is the flag to look for. The
/// element shows only when [0] contains [1].
/// </summary>
public class BitmaskEnumHasFlagToVisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (!(values is { Length: >= 2 } &&
              values[0] != null && values[1] != null &&
               values[0] != DependencyProperty.UnsetValue &&
               values[1] != DependencyProperty.UnsetValue))
        {
            // not yet valid, hide everything
            return Visibility.Collapsed;
        }

        try
        {
            var whatToTest = (Enum)values[0];
            var testForMe = (Enum)values[1];

            //if the bindings are working, but there is no selected item (this can happen in binding for a selected foreground, at least)
            //then show the default.
            var testInt = System.Convert.ToInt32(testForMe);
            // A zero flag means no selection yet, so the element stays visible.
            if (testInt == 0)
            {
                return Visibility.Visible;
            }

            // HasFlag throws when the two enums differ in type, and the cast throws for non-enums.
            // The catch turns both into Collapsed.
            return whatToTest.HasFlag(testForMe) ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception)
        {
            return Visibility.Collapsed;
        }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
