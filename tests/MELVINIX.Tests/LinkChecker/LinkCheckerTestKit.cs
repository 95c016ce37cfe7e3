using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Services;
using MELVINIX.Core.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Prism.Regions;
using Prism.Services.Dialogs;
using VpnSDK;
using VpnSDK.Interfaces;

namespace MELVINIX.Tests.LinkChecker;

/// <summary>
/// What the link-checker tests share: the signed-in VpnSDK stand-in, the program's settings, and recording doubles of the
/// Prism services (the stand-in Prism's own classes build WPF windows and regions).
/// </summary>
internal static class LinkCheckerTestKit
{
    public static readonly ILoggerProvider Logs = NullLoggerProvider.Instance;

    public static AppSettingsManager Settings() => AppSettingsManager.GetInstance(NullLogger.Instance);

    /// <summary>The stand-in SDK, signed in to an account holding the given products (none: the unpaid account).</summary>
    public static async Task<ISDKInternal> SignedInSdkAsync(params string[] products)
    {
        var sdk = new SDKBuilder<ISDKInternal>()
            .SetApiBaseUrl(new UrlSettings().ApiUrls)
            .SetLoggerProviders(new[] { Logs })
            .Create();
        ((StandInSdk)sdk).SetAccount(new StandInAccount { Products = products });
        await sdk.Login("tester@example.test", "secret");
        return sdk;
    }

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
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
        public List<string> Shown { get; } = new();

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback) => Shown.Add(name);

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback) => Shown.Add(name);
    }

    public sealed class RecordingRegions : IRegionManager
    {
        public List<(string Region, string View)> Requests { get; } = new();

        public IRegionCollection Regions => throw new NotSupportedException();

        public void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters) => Requests.Add((regionName, source));
    }

    public sealed class RecordingTelemetry : ITelemetryService
    {
        public List<(string Name, Dictionary<string, string> Tags)> Events { get; } = new();

        public void AddBreadcrumbs(string message, TelemetryLevel telemetryLevel = TelemetryLevel.Info) { }
        public void RecordEvent(string eventName, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, TelemetryLevel telemetryLevel = TelemetryLevel.Info) =>
            Events.Add((eventName, tagProperties?.ToDictionary(tag => tag.Key, tag => tag.Value)));
        public void RecordException(Exception ex, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null) { }
        public void RecordMessage(string message, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, TelemetryLevel telemetryLevel = TelemetryLevel.Info, IReadOnlyList<string> fingerprint = null) { }
        public void RecordMeasurements(string name, double value, TelemetryMeasurementUnit measurementUnit, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, string operation = "performance") { }
        public void RecordMultipleMeasurements(string transactionName, IDictionary<string, double> measurements, TelemetryMeasurementUnit measurementUnit, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, string operation = "performance") { }
    }
}
