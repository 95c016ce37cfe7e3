/*
 * Turns a threat count into an action label. The converter filters out WPF's null and UnsetValue
 * itself, then delegates to ThreatCountLabel.ForCount. ConvertBack is unsupported.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MELVINIX.Assets;

namespace UILib.Converters;

[ValueConversion(typeof(object), typeof(string))]
public class ThreatCountToActionLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // UnsetValue appears while a binding has no value yet, and it is shown as Detected, the
        // same as null.
        if (value == null || value == DependencyProperty.UnsetValue)
        {
            return Strings.Detected;
        }

        return ThreatCountLabel.ForCount(value);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException("Cannot convert back from an action label to a threat count.");
    }
}

/// <summary>
/// The rule of <see cref="ThreatCountToActionLabelConverter"/> (no WPF type): "Blocked" once a threat was counted, else "Detected".
/// </summary>
public static class ThreatCountLabel
{
    public static string ForCount(object value)
    {
        if (value == null)
        {
            return Strings.Detected;
        }

        long count;
        try
        {
            // Numbers and numeric strings are accepted, and doubles are rounded, so 0.4 gives 0
            // (Detected) and 2.7 gives 3 (Blocked). Non-numeric strings, objects that cannot be
            // converted, and overflow all end in Detected.
            count = System.Convert.ToInt64(value, CultureInfo.CurrentCulture);
        }
        catch (Exception ex)
        {
            Debug.Write(ex.Message);
            return Strings.Detected;
        }

        return count >= 1 ? Strings.Blocked : Strings.Detected;
    }
}
