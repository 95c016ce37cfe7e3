using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using VpnSDK.Interfaces;

namespace CyviNor.Converters
{
    /// <summary>
    /// Converts a list of location IDs and a single location into a boolean indicating
    /// whether the location is found in the list
    /// </summary>
    public class LocationInListConverter : IMultiValueConverter
    {
        /// <summary>
        /// Converts a list of location IDs and a location to determine if the location is in the list
        /// </summary>
        /// <param name="values">Array containing [0] = List of location IDs, [1] = ILocationComponent being evaluated</param>
        /// <param name="targetType">Target type for binding</param>
        /// <param name="parameter">Optional converter parameter</param>
        /// <param name="culture">Culture info for conversion</param>
        /// <returns>true if the location is in the list, false otherwise</returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2)
            {
                return false;
            }

            // A first value that is not a string sequence always yields false.
            if (values[0] is IEnumerable<string> locationIds)
            {
                if (values[1] is not ILocationComponent location)
                {
                    return false;
                }
                
                // Check if the location's Id or CountryCode is in the list
                var found = locationIds.FirstOrDefault(loc =>
                    loc.Equals(location.Id, StringComparison.OrdinalIgnoreCase) ||
                    loc.Equals(location.CountryCode, StringComparison.OrdinalIgnoreCase));

                // If we didn't find a match and the location is a composite, check the children.
                if (found == null && location is ILocationComposite composite)
                {
                    // Only direct children are checked, by Id alone. Contains uses the default
                    // case-sensitive string comparison, unlike the ignore-case check above.
                    found = composite.Children.FirstOrDefault(child => locationIds.Contains(child.Id))?.Id;
                }

                // A match on an empty string counts as not found.
                return !string.IsNullOrEmpty(found);
            }
            
            return false;
        }

        /// <summary>
        /// Converts back - not supported for this one-way converter
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
