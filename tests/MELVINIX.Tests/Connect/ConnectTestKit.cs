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

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The condition was not met in time.");
            }

            await Task.Delay(20);
        }
    }


    public sealed class RecordingDialogs : IDialogService
    {
        public List<(string Name, string Title)> Shown { get; } = new();

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback) => Record(name, parameters);

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback) => Record(name, parameters);

        private void Record(string name, IDialogParameters parameters)
        {
            lock (Shown)
            {
                Shown.Add((name, parameters?.GetValue<string>("Title")));
            }
        }
    }

    public sealed class RecordingTelemetry : ITelemetryService
    {
        public List<(Exception Exception, Dictionary<string, string> Tags)> Exceptions { get; } = new();

        public void AddBreadcrumbs(string message, TelemetryLevel telemetryLevel = TelemetryLevel.Info) { }
        public void RecordEvent(string eventName, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, TelemetryLevel telemetryLevel = TelemetryLevel.Info) { }
        public void RecordException(Exception ex, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null)
        {
            lock (Exceptions)
            {
                Exceptions.Add((ex, tagProperties?.GroupBy(tag => tag.Key).ToDictionary(group => group.Key, group => group.Last().Value)));
            }
        }
        public void RecordMessage(string message, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, TelemetryLevel telemetryLevel = TelemetryLevel.Info, IReadOnlyList<string> fingerprint = null) { }
        public void RecordMeasurements(string name, double value, TelemetryMeasurementUnit measurementUnit, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, string operation = "performance") { }
        public void RecordMultipleMeasurements(string transactionName, IDictionary<string, double> measurements, TelemetryMeasurementUnit measurementUnit, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, string operation = "performance") { }
    }
}
