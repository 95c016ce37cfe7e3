/*
 * Server sort orders; country and city each have both directions.
 */
namespace CyviNor.Enums;

public enum ServerSortOption
{
    CountryAscending,
    CountryDecending,
    CityAscending,
    CityDecending,
    Ping,
    Load,
    Favorited
}
