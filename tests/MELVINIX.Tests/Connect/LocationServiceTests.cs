using CyviNor.Model;
using CyviNor.ViewModels.Services;
using Prism.Events;
using VpnSDK.Common.Enums;
using VpnSDK.Interfaces;
using Xunit;
using static MELVINIX.Tests.Connect.ConnectTestKit;
using static MELVINIX.Tests.Waiting;

namespace MELVINIX.Tests.Connect;

/// <summary>
/// The locations tab's service over the VpnSDK stand-in's server list: countries and cities, search and feature filter,
/// favourites, the refresh limit.
/// </summary>
public class LocationServiceTests
{
    private static async Task<(ISDKInternal Sdk, LocationService Locations)> SignedInAsync()
    {
        ISDKInternal sdk = await SdkAsync();
        LocationService locations = await Task.Run(() => LocationService(sdk, Settings(), new EventAggregator(), new RecordingTelemetry()));
        await Task.Run(() => sdk.Login("tester@example.test", "secret"));
        return (sdk, locations);
    }

    [WindowsDesktopFact]
    public async Task Lists_the_countries_and_cities_of_the_server_list_by_name()
    {
        (_, LocationService locations) = await SignedInAsync();

        Assert.Equal(new[] { "DE", "GB", "JP", "NL", "US" }, locations.Countries.Select(country => country.CountryCode).Order());
        Assert.Equal(locations.Countries.Select(country => country.Name).Order(), locations.Countries.Select(country => country.Name));
        Assert.Equal(9, locations.Cities.Count);
        Assert.Contains(locations.Cities, city => city.Name == "Rotterdam" && city.CountryCode == "NL");
        Assert.Equal(locations.Cities.Select(city => city.Id), locations.FilteredItems.Select(location => location.Id));
    }

    [WindowsDesktopFact]
    public async Task Search_and_feature_filter_narrow_the_list()
    {
        (_, LocationService locations) = await SignedInAsync();

        locations.Search = "rotter";
        await WaitUntilAsync(() => locations.FilteredItems.Count == 1);
        Assert.Equal("nl-rtm", locations.FilteredItems.Single().Id);

        locations.Search = string.Empty;
        await WaitUntilAsync(() => locations.FilteredItems.Count == 9);

        locations.CurrentServerFeatureFilter = ServerFeature.Ram;
        Assert.Equal(new[] { "de-fra", "gb-lon", "jp-tyo", "nl-ams", "us-nyc" }, locations.FilteredItems.Select(location => location.Id).Order());
        Assert.All(locations.FilteredItems, location => Assert.All(location.Servers, server => Assert.Contains(ServerFeature.Ram, server.FeaturesList.Keys)));

        locations.CurrentServerFeatureFilter = ServerFeature.None;
        Assert.Equal(9, locations.FilteredItems.Count);
    }

    [WindowsDesktopFact]
    public async Task A_favourite_is_kept_through_a_refresh_and_can_be_removed()
    {
        (ISDKInternal sdk, LocationService locations) = await SignedInAsync();
        ICity manchester = locations.Cities.Single(city => city.Id == "gb-man");
        locations.AppSettings.Vpn.FavoriteLocations.Remove(manchester.Id);

        locations.ToggleFavorites(manchester);
        locations.ToggleFavorites(manchester.Children.OfType<IServer>().First());
        await Task.Run(() => sdk.RefreshServerInfo());

        Assert.Contains(manchester.Id, locations.AppSettings.Vpn.FavoriteLocations);
        Assert.DoesNotContain("gb-man-001", locations.AppSettings.Vpn.FavoriteLocations);
        Assert.True(locations.FilteredItems.Single(location => location.Id == "gb-man").IsFavorite);

        locations.ToggleFavorites(manchester);
        Assert.DoesNotContain(manchester.Id, locations.AppSettings.Vpn.FavoriteLocations);
    }

    [WindowsDesktopFact]
    public async Task The_server_list_is_refreshed_by_hand_at_most_every_five_minutes()
    {
        (_, LocationService locations) = await SignedInAsync();
        Assert.True(locations.RefreshServersCommand.CanExecute());

        locations.RefreshServersCommand.Execute();

        Assert.False(locations.CanRefreshServers);
        Assert.False(locations.RefreshServersCommand.CanExecute());
    }

    [WindowsDesktopFact]
    public async Task The_destination_may_be_cleared()
    {
        (_, LocationService locations) = await SignedInAsync();
        locations.CurrentNetworkDestination = new SingleHopDestination(locations.Cities.First());

        locations.CurrentNetworkDestination = null;

        Assert.Null(locations.CurrentNetworkDestination);
    }
}
