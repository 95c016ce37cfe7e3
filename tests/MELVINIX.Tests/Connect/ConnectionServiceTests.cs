using CyviNor.Enums;
using CyviNor.Model;
using CyviNor.Services;
using CyviNor.ViewModels.Services;
using MELVINIX.Assets;
using Prism.Events;
using VpnSDK;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using Xunit;
using static MELVINIX.Tests.Connect.ConnectTestKit;
using static MELVINIX.Tests.Waiting;

namespace MELVINIX.Tests.Connect;

/// <summary>
/// Connect and disconnect through the program's ConnectionService on the VpnSDK stand-in, for a paid and an unpaid account.
/// </summary>
public class ConnectionServiceTests
{
    private sealed class Fixture
    {
        public ISDKInternal Sdk { get; init; }
        public AppSettingsManager Settings { get; init; }
        public LocationService Locations { get; init; }
        public ConnectionService Connection { get; init; }
        public RecordingDialogs Dialogs { get; init; }
        public RecordingTelemetry Telemetry { get; init; }
        public List<ConnectionStatus> Statuses { get; } = new();

        public ICity City(string id) => Locations.Cities.Single(city => city.Id == id);
    }

    private static async Task<Fixture> SignedInAsync(StandInAccount account)
    {
        ISDKInternal sdk = await SdkAsync(account);
        Fixture fixture = await Task.Run(() =>
        {
            AppSettingsManager settings = Settings();
            EventAggregator events = new EventAggregator();
            RecordingDialogs dialogs = new RecordingDialogs();
            RecordingTelemetry telemetry = new RecordingTelemetry();
            LocationService locations = LocationService(sdk, settings, events, telemetry);
            return new Fixture
            {
                Sdk = sdk,
                Settings = settings,
                Locations = locations,
                Connection = ConnectionService(sdk, locations, settings, events, dialogs, telemetry),
                Dialogs = dialogs,
                Telemetry = telemetry
            };
        });
        await Task.Run(() => sdk.Login("tester@example.test", "secret"));
        sdk.VpnConnectionStatusChanged += (_, _, current) =>
        {
            lock (fixture.Statuses)
            {
                fixture.Statuses.Add(current);
            }
        };
        return fixture;
    }

    [WindowsDesktopFact]
    public async Task A_paid_user_connects_to_a_chosen_city_and_disconnects()
    {
        Fixture fixture = await SignedInAsync(PaidAccount);

        await Task.Run(() => fixture.Connection.Connect(ConnectActionType.ServerList, new SingleHopDestination(fixture.City("nl-ams"))));

        Assert.True(fixture.Sdk.IsConnected);
        Assert.Equal(ConnectionStatus.Connected, fixture.Connection.CurrentConnectionStatus);
        Assert.Equal("nl-ams", fixture.Sdk.ActiveConnectionInformation.LocationComponent.CityCode);
        Assert.Equal(NetworkConnectionType.WireGuard, fixture.Sdk.ActiveConnectionInformation.Protocol);
        Assert.Equal("nl-ams", fixture.Settings.Settings.Vpn.SelectedCity);
        Assert.Equal("nl-ams", fixture.Locations.CurrentNetworkDestination.Id);

        await Task.Run(() => fixture.Connection.Disconnect(ConnectActionType.AllScreensButton));

        Assert.True(fixture.Sdk.IsDisconnected);
        Assert.Equal(new[] { ConnectionStatus.Connecting, ConnectionStatus.Connected, ConnectionStatus.Disconnecting, ConnectionStatus.Disconnected }, fixture.Statuses);
        Assert.Equal(ConnectionStatus.Disconnected, fixture.Connection.CurrentConnectionStatus);
        Assert.Empty(fixture.Dialogs.Shown);
    }

    [WindowsDesktopFact]
    public async Task A_connect_cancelled_while_connecting_leaves_the_user_disconnected()
    {
        Fixture fixture = await SignedInAsync(PaidAccount);

        Task connect = Task.Run(() => fixture.Connection.Connect(ConnectActionType.ServerList, new SingleHopDestination(fixture.City("gb-lon"))));
        await WaitUntilAsync(() => fixture.Sdk.IsConnecting);
        Assert.True(fixture.Connection.CancelCommand.CanExecute());
        fixture.Connection.CancelCommand.Execute();
        await connect;

        Assert.True(fixture.Sdk.IsDisconnected);
        Assert.True(fixture.Sdk.IsConnectionCancelled);
        Assert.Equal(new[] { ConnectionStatus.Connecting, ConnectionStatus.Disconnected }, fixture.Statuses);
        Assert.Empty(fixture.Dialogs.Shown);
    }

    [WindowsDesktopFact]
    public async Task An_unpaid_user_is_refused_and_shown_the_subscription_dialog()
    {
        Fixture fixture = await SignedInAsync(null);

        await Task.Run(() => fixture.Connection.Connect(ConnectActionType.ServerList, new SingleHopDestination(fixture.City("nl-ams"))));

        Assert.False(fixture.Sdk.IsConnected);
        Assert.Empty(fixture.Statuses);
        Assert.Contains(fixture.Dialogs.Shown, dialog => dialog.Title == Strings.NoActiveSubscriptionTitle);
        var refusal = Assert.Single(fixture.Telemetry.Exceptions, recorded => recorded.Exception is APIException);
        Assert.Equal(ApiErrorType.AccountIsNotConfigured, ((APIException)refusal.Exception).ErrorType);
        Assert.Equal("inactive_subscription", refusal.Tags["error_category"]);
    }

    [WindowsDesktopFact]
    public async Task Double_hop_refuses_an_entry_equal_to_the_exit()
    {
        Fixture fixture = await SignedInAsync(PaidAccount);
        ICity amsterdam = fixture.City("nl-ams");

        await Task.Run(() => fixture.Connection.Connect(ConnectActionType.DoubleHop, new DoubleHopDestination { EntryLocation = amsterdam, ExitLocation = amsterdam }));

        Assert.False(fixture.Sdk.IsConnected);
        Assert.Single(fixture.Dialogs.Shown);
        Assert.Contains(fixture.Telemetry.Exceptions, recorded => recorded.Exception is DoubleHopException);

        await Task.Run(() => fixture.Connection.Connect(ConnectActionType.DoubleHop, new DoubleHopDestination { EntryLocation = amsterdam, ExitLocation = fixture.City("gb-lon") }));

        Assert.True(fixture.Sdk.IsConnected);
        Assert.Equal(VpnRoutingMode.DoubleHop, fixture.Sdk.ActiveConnectionInformation.RoutingMode);
        Assert.Equal("gb-lon", fixture.Sdk.ActiveConnectionInformation.LocationComponent.CityCode);
        Assert.Equal(VpnRoutingMode.DoubleHop, fixture.Settings.Settings.Vpn.SelectedRoutingMode);
        await Task.Run(() => fixture.Connection.Disconnect(ConnectActionType.AllScreensButton));
    }
}
