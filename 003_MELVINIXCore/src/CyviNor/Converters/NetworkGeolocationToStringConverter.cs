/*
 * Turns a NetworkGeolocation into "City, Country" text and drops whichever part is empty. Any
 * other input yields UnsetValue, so the binding shows its fallback.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Data;
using VpnSDK.DTO;

namespace CyviNor.Converters
{
    public class NetworkGeolocationToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is NetworkGeolocation geolocation)
            {
                var builder = new StringBuilder();
                if (!string.IsNullOrEmpty(geolocation.City))
                {
                    builder.Append(geolocation.City);
                }
                if (!string.IsNullOrEmpty(geolocation.Country))
                {
                    // The separator is written only after a city. A country alone gives just the
                    // country name, and when both are empty the result is an empty string, not
                    // UnsetValue.
                    if (builder.Length > 0)
                    {
                        builder.Append(", ");
                    }
                    builder.Append(geolocation.Country);
                }
                return builder.ToString();
            }
            return DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// One-way only: nothing is converted back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
