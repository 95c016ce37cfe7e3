using CyviNor.Services;
using CyviNor.ViewModels.Services;
using MELVINIX.Core.Services.Telemetry;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Prism.Events;
using Prism.Services.Dialogs;
using VpnSDK;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using Xunit;

namespace MELVINIX.Tests.Connect;

/// <summary>
/// What the connect and locations tests share: the VpnSDK stand-in (server list from its data file), the program's
/// settings with the automatic connects off, the program's services wired as the container wires them, and recording
/// doubles of the dialog and telemetry services.
/// </summary>
internal static class ConnectTestKit
{
    public static readonly ILoggerProvider Logs = NullLoggerProvider.Instance;

    /// <summary>
    /// A paid account: a VPN product and a subscription running for a month.
    /// </summary>
    public static StandInAccount PaidAccount => new StandInAccount
    {
        Products = new[] { "vpn" },
        SubscriptionExpiry = DateTime.UtcNow.AddDays(30)
    };

    /// <summary>
    /// The stand-in SDK with WireGuard and OpenVPN configured. Built off the test's synchronization context, so its events
    /// are raised on the thread that causes them.
    /// </summary>
    public static Task<ISDKInternal> SdkAsync(StandInAccount account = null)
    {
        return Task.Run(() =>
        {
            ISDKInternal sdk = new SDKBuilder<ISDKInternal>()
                .SetApiBaseUrl("http://127.0.0.1:9/")
                .SetLoggerProviders(new[] { Logs })
                .SetWireguardConfiguration(new WireguardConfiguration { ConnectionName = "MELVINIX", PeerApiUrl = "http://127.0.0.1:9/peer" })
                .SetOpenVpnConfiguration(new OpenVpnConfiguration { TapDeviceFriendlyName = "MELVINIX TAP" })
                .Create();
            if (account != null)
            {
                ((StandInSdk)sdk).SetAccount(account);
            }

            return sdk;
        });
    }

    /// <summary>
    /// The program's settings, on a single-hop choice over WireGuard, with no connect at start, on untrusted networks
    /// or after a drop.
    /// </summary>
    public static AppSettingsManager Settings()
    {
        AppSettingsManager manager = AppSettingsManager.GetInstance(NullLogger.Instance);
        manager.Settings.Network.ConnectOnCyviNorStartup = false;
        manager.Settings.Network.AutoConnectOnUntrusted = false;
        manager.Settings.Network.AutoReconnect = false;
        manager.Settings.OnChangingLocationNotification = false;
        manager.Settings.SplitTunneling.IsEnabled = false;
        manager.Settings.Vpn.ConnectionProtocol = NetworkConnectionType.WireGuard;
        manager.Settings.Vpn.SelectedRoutingMode = VpnRoutingMode.SingleHop;
        manager.Settings.Vpn.IsDedicatedIp = false;
        manager.Settings.Vpn.SelectedServer = string.Empty;
        manager.Settings.Vpn.SelectedCity = string.Empty;
        manager.Settings.Vpn.SelectedCountry = string.Empty;
        return manager;
    }

    public static LocationService LocationService(ISDKInternal sdk, AppSettingsManager settings, IEventAggregator events, ITelemetryService telemetry)
    {
        return new LocationService(sdk, settings, events, Logs, new NarratorService(events, Logs), telemetry);
    }

    public static ConnectionService ConnectionService(ISDKInternal sdk, LocationService locations, AppSettingsManager settings, IEventAggregator events, IDialogService dialogs, ITelemetryService telemetry)
    {
        TelemetryTagProvider tags = new TelemetryTagProvider(settings, locations, Logs, sdk);
        return new ConnectionService(sdk, locations, settings, Logs, dialogs, events, new NarratorService(events, Logs), null, telemetry, tags);
    }
}
