/*
 * Internal choice among the country, city and server parts of a location.
 */
namespace CyviNor.Converters;

internal enum LocationToStringType
{
    Country,
    City,
    Server
}
