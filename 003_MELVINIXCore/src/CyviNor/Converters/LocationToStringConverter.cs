/*
 * Picks the display text for a location object bound as the first value, with an optional flag as
 * the second value that asks for the detailed form. The format (country, city or server) comes
 * from a string converter parameter, or from the object's runtime type when the parameter is null.
 * IsDetailed is rewritten on every Convert call and then read by the city helper, so it works as
 * per-call state on the shared instance, and a value set from XAML is replaced.
 */
using MELVINIX.ThreatProtection.Interfaces;
using CyviNor.ViewModels;
using System;
using System.Windows;
using System.Windows.Data;
using VpnSDK.Interfaces;
using static MELVINIX.Assets.Strings;

namespace CyviNor.Converters
{
    public class LocationToStringConverter : IMultiValueConverter
    {
        public bool IsDetailed { get; set; } = false;
        public bool UseCountryCode { get; set; } = false;

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Country stays the format when the parameter is neither a string nor null.
            var locationToStringType = LocationToStringType.Country;

            if (parameter is string p)
            {
                // Parsing ignores case, so "city" and "City" both work. A failed parse sets the
                // out value to the enum's zero value and does not keep Country.
                Enum.TryParse(p, true, out locationToStringType);
            }
            else if (parameter == null)
            {
                switch (values[0])
                {
                    case ICountry _:
                        locationToStringType = LocationToStringType.Country;
                        break;

                    case ICity _:
                        locationToStringType = LocationToStringType.City;
                        break;

                    case IServer _:
                        locationToStringType = LocationToStringType.Server;
                        break;
                }
            }

            // Reads values[1], so callers must bind at least two values. The detailed form is used
            // when that value is a true bool, or when the location is an ICity.
            IsDetailed = values[1] != null && values[1] is bool && (bool)values[1] ? true : values[0] is ICity;

            if (IsDetailed)
            {
                // The detailed form always uses the city layout, even when the parameter asked for
                // country or server.
                locationToStringType = LocationToStringType.City;
            }

            // A best-available placeholder, or a null or empty location, shows FastestAvailable in
            // the country layout and an empty string in the city or server layout. This shortcut
            // does not apply to detailed output.
            if ((values[0] is IBestAvailableLocationComponent || string.IsNullOrEmpty(values[0]?.ToString())) && !IsDetailed)
            {
                switch(locationToStringType)
                {
                    case LocationToStringType.Country:
                        return FastestAvailable;
                    case LocationToStringType.City:
                        return string.Empty;
                    case LocationToStringType.Server:
                        return string.Empty;
                }
            }

            if (values[0] is ILocationComponent component)
            {
                switch (locationToStringType)
                {
                    case LocationToStringType.Country:
                        return string.IsNullOrEmpty(component.CountryName) ? FastestAvailable : component.CountryName;
                    case LocationToStringType.City:
                        return SetStateTextWithCityAndCountryInfo(component);
                    case LocationToStringType.Server:
                        {
                            if (component is IServer server)
                            {
                                // A best-available server is described by its city, not by its id.
                                if (values[0] is IBestAvailableLocationComponent _)
                                {
                                    return SetStateTextWithCityAndCountryInfo(component);
                                }

                                // A server without an id shows FastestAvailable.
                                return string.IsNullOrEmpty(server.Id) ? FastestAvailable : IsDetailed ? component.CountryName + " (" + server.Id + ")" : server.Id;
                            }
                            return DependencyProperty.UnsetValue;
                        }
                }
            }
            // Returning UnsetValue makes the binding use its fallback value.
            return DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// Both returned entries are unset, so nothing is written back to either source.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return new object[] { DependencyProperty.UnsetValue, DependencyProperty.UnsetValue };
        }

        /// <summary>
        /// Builds the city text. For example, with city "Oslo" the plain form is "Oslo", and the
        /// detailed form is "Oslo, Norway", or "Oslo, NO" when UseCountryCode is set. An empty city
        /// gives FastestAvailable.
        /// </summary>
        private object SetStateTextWithCityAndCountryInfo(ILocationComponent component)
        {
            var countryInformation = UseCountryCode ? component.CountryCode : component.CountryName;
            return string.IsNullOrEmpty(component.CityName) ? FastestAvailable : IsDetailed ? component.CityName + ", " + countryInformation : component.CityName;
        }
    }
}
