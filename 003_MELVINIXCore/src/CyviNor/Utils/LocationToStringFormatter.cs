/*
 * Turns location objects into display text. Format picks a branch by runtime type and joins city
 * and country with ", " when both exist. It falls back to the localized FastestAvailable text when
 * a location has no country or a server has no hostname, and it returns an empty string for any
 * other type. GetDisplayLocation builds a " to ..." suffix from a geolocation and returns empty
 * for null or blank input.
 */
using System.Text;
using VpnSDK.DTO;
using VpnSDK.Interfaces;
using NetworkGeolocation = VpnSDK.DTO.NetworkGeolocation;
using Strings = MELVINIX.Assets.Strings;

namespace CyviNor.Utils
{
    public static class LocationToStringFormatter
    {
        /// <summary>
        /// Converts a location object to a formatted string.
        /// </summary>
        public static string Format(object value)
        {
            // If it implements ILocationComponent, use its properties
            if (value is ILocationComponent item)
            {
                // This test runs before the IServer test, so an object that implements both
                // interfaces shows FastestAvailable instead of its hostname.
                if (item is IBestAvailableLocationComponent)
                {
                    // Fastest location
                    return Strings.FastestAvailable;
                }

                // If it has a hostname property
                if (item is IServer server)
                {
                    return string.IsNullOrEmpty(server?.Hostname) ? Strings.FastestAvailable : server.Hostname;
                }

                // If it has a city/country
                var sb = new StringBuilder();
                if (!string.IsNullOrEmpty(item.CityName))
                {
                    sb.Append(item.CityName);
                }

                // A missing country discards any city already appended: CityName "Lyon" with no
                // CountryName yields FastestAvailable, not "Lyon".
                if (!string.IsNullOrEmpty(item.CountryName))
                {
                    if (sb.Length > 0)
                        sb.Append(", ");
                    sb.Append(item.CountryName);
                }
                else
                    return Strings.FastestAvailable;

                return sb.ToString();
            }

            // If it's a NetworkGeolocation
            if (value is NetworkGeolocation geo)
            {
                var sb = new StringBuilder();
                if (!string.IsNullOrEmpty(geo.City))
                {
                    sb.Append(geo.City);
                }

                // Same rule as the component branch: City "Lyon" with an empty Country returns
                // FastestAvailable, not "Lyon".
                if (!string.IsNullOrEmpty(geo.Country))
                {
                    if (sb.Length > 0)
                        sb.Append(", ");
                    sb.Append(geo.Country);
                }
                else
                    return Strings.FastestAvailable;

                return sb.ToString();
            }

            // Otherwise, return empty
            return string.Empty;
        }

        public static string GetDisplayLocation(NetworkGeolocation location)
        {
            if (location == null)
                return string.Empty;

            // Example: City "Lyon" and Country "France" give " to Lyon, France", with a leading
            // space so the result can follow another word directly.
            if (!string.IsNullOrEmpty(location.City) && !string.IsNullOrEmpty(location.Country))
                return " to " + location.City + ", " + location.Country;

            if (!string.IsNullOrEmpty(location.City))
                return " to " + location.City;

            if (!string.IsNullOrEmpty(location.Country))
                return " to " + location.Country;

            // Reached when both city and country are empty, so the caller gets no suffix at all.
            return string.Empty;
        }


    }
}
