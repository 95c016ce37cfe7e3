/*
 * Picks a border thickness depending on whether a country code is present, so a real flag gets a
 * thin border and the fastest-location entry gets none.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace CyviNor.Converters;

[ValueConversion(typeof(string), typeof(Thickness))]
[MarkupExtensionReturnType(typeof(Thickness))]
public class CountryFlagToBorderThickness : IValueConverter
{
    public Thickness WhenFastestAvailable { get; set; } = new Thickness(0);
    public Thickness WhenCountryFlag { get; set; } = new Thickness(0.5);

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var countryCode = value as string;
        // A null value, a non-string value or "" gives WhenFastestAvailable (0 by default). A
        // value such as "FR" gives WhenCountryFlag (0.5).
        return string.IsNullOrEmpty(countryCode) ? WhenFastestAvailable : WhenCountryFlag;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return DependencyProperty.UnsetValue;
    }
}
