using CyviNor.Model;
using CyviNor.ViewModels;
using VpnSDK.Common.Enums;
using VpnSDK.Extensions;
using VpnSDK.Interfaces;
using Xunit;
using static MELVINIX.Tests.Connect.ConnectTestKit;

namespace MELVINIX.Tests.Connect;

/// <summary>
/// The destinations the connect commands take (single hop, double hop) and the locations list's rows, over the VpnSDK
/// stand-in's server list.
/// </summary>
public class DestinationTests
{
    private static async Task<List<ICity>> CitiesAsync()
    {
        ISDKInternal sdk = await SdkAsync();
        await Task.Run(() => sdk.RefreshServerInfo());
        return sdk.VpnNetworks[0].FindAllItemsByType<ICity>().ToList();
    }

    [Fact]
    public async Task A_single_hop_destination_is_valid_for_a_city_only()
    {
        List<ICity> cities = await CitiesAsync();

        Assert.True(new SingleHopDestination(cities.First(city => city.Id == "nl-ams")).IsValid());
        Assert.False(new SingleHopDestination(new BestAvailableCountry()).IsValid());
        Assert.False(new SingleHopDestination(cities.First(city => city.Id == "nl-ams").Parent).IsValid());
    }

    [Fact]
    public async Task A_saved_double_hop_is_found_again_by_its_entry_and_exit_ids()
    {
        List<ICity> cities = await CitiesAsync();

        DoubleHopDestination destination = DoubleHopDestination.GetDestination("nl-ams, gb-lon", cities);

        Assert.True(DoubleHopDestination.IsValid(destination.Id));
        Assert.Equal("nl-ams", destination.EntryLocation.Id);
        Assert.Equal("gb-lon", destination.ExitLocation.Id);
        Assert.Equal("gb-lon", destination.CityCode);
        Assert.True(destination.IsValid());
        Assert.Null(DoubleHopDestination.GetDestination("nl-ams", cities));
        Assert.Null(DoubleHopDestination.GetDestination("nl-ams,xx-nowhere", cities));
        Assert.False(new DoubleHopDestination { EntryLocation = cities[0] }.IsValid());
    }

    [WindowsDesktopFact]
    public async Task A_location_row_keeps_the_servers_with_the_feature_filtered_on()
    {
        ICity frankfurt = (await CitiesAsync()).Single(city => city.Id == "de-fra");

        VpnLocation all = new VpnLocation(frankfurt, ServerFeature.None, null);
        VpnLocation ramOnly = new VpnLocation(frankfurt, ServerFeature.Ram, null);

        Assert.Equal(new[] { "de-fra-001", "de-fra-002" }, all.Servers.Select(server => server.Server.Id));
        Assert.Equal(new[] { "de-fra-001" }, ramOnly.Servers.Select(server => server.Server.Id));
        Assert.Equal(new[] { "de-fra-001" }, ramOnly.Children.Select(server => server.Id));
        Assert.Equal("Frankfurt", ramOnly.CityName);
    }
}
