using CyviNor.Services;
using CyviNor.ViewModels.Services;
using MELVINIX.Assets;
using MELVINIX.Core.Services.Telemetry;
using Microsoft.Extensions.Logging.Abstractions;
using Prism.Events;
using Tpservices;
using VpnSDK;
using VpnSDK.Interfaces;
using Xunit;
using static MELVINIX.Tests.ThreatProtectionUI.ThreatProtectionUITestKit;

namespace MELVINIX.Tests.ThreatProtectionUI;

// The two aggregators batch the agent's errors and send one telemetry record per kind of error.
public class AggregatorTests
{
    private const int FlushThreshold = 1000;

    [Fact]
    public void AgentErrors_AreSentOncePerSourceKindAndErrorWhenTheAppExits()
    {
        var telemetry = new RecordingTelemetry();
        var aggregator = new ErrorActivityAggregator(Logs, telemetry);

        aggregator.Record(AgentError("scanner", ObjectKind.File, "disk unreadable", 2));
        aggregator.Record(AgentError("scanner", ObjectKind.File, "disk unreadable", 0));
        aggregator.Record(AgentError("updater", ObjectKind.Package, "no route", 1));
        aggregator.Record(null);
        Assert.Empty(telemetry.Measurements);

        aggregator.Dispose();
        aggregator.Record(AgentError("scanner", ObjectKind.File, "after exit", 1));

        Assert.Equal(2, telemetry.Messages.Count);
        var scanner = telemetry.Measurements.Single(m => m.Tags.Contains(new("record_source", "scanner")));
        Assert.Equal("threat_protection.agent_error", scanner.Name);
        Assert.Equal(3, scanner.Measurements["tp_agent_error_count"]);
        Assert.Contains(new KeyValuePair<string, string>("target_kind", nameof(ObjectKind.File)), scanner.Tags);
        var updater = telemetry.Measurements.Single(m => m.Tags.Contains(new("record_source", "updater")));
        Assert.Equal(1, updater.Measurements["tp_agent_error_count"]);
    }

    [Fact]
    public void AgentErrorLogs_AreCappedInTheMessage()
    {
        var telemetry = new RecordingTelemetry();
        var aggregator = new ErrorActivityAggregator(Logs, telemetry);

        aggregator.Record(AgentError("engine", ObjectKind.Agent, "crash", 1, new string('x', 12 * 1024)));
        aggregator.Dispose();

        string recentLogs = (string)Assert.Single(telemetry.Messages).Extras.Single(extra => extra.Key == "recent_logs").Value;
        Assert.Equal(10 * 1024, recentLogs.IndexOf("... (truncated)", StringComparison.Ordinal));
    }

    [Fact]
    public void AThousandAgentErrors_AreSentWithoutWaitingForTheHourlyFlush()
    {
        var telemetry = new RecordingTelemetry();
        using var aggregator = new ErrorActivityAggregator(Logs, telemetry);

        for (int i = 0; i < FlushThreshold; i++)
        {
            aggregator.Record(AgentError("scanner", ObjectKind.File, "disk unreadable", 1));
        }

        Assert.Equal(FlushThreshold, Assert.Single(telemetry.Measurements).Measurements["tp_agent_error_count"]);
    }

    [WindowsDesktopFact]
    public async Task UrlScanErrors_AreCountedPerStatusWhenTheAppExits()
    {
        var telemetry = new RecordingTelemetry();
        var aggregator = new UrlScanErrorAggregator(Logs, telemetry, await TagProviderAsync(telemetry));

        aggregator.Record(UrlScanError(403, "Forbidden"));
        aggregator.Record(UrlScanError(403, "Forbidden"));
        aggregator.Record(UrlScanError(500, "Server error"));
        aggregator.Dispose();

        Assert.Equal(2, telemetry.Measurements.Count);
        var forbidden = telemetry.Measurements.Single(m => m.Tags.Contains(new("error_type", "403")));
        Assert.Equal("threat_protection.url_scan_error", forbidden.Name);
        Assert.Equal(2, forbidden.Measurements["count"]);
        Assert.Contains(new KeyValuePair<string, string>("error_detail", "Forbidden"), forbidden.Tags);
        Assert.Contains(new KeyValuePair<string, string>("record_source", Strings.ThreatProtectionAgentProcessName), forbidden.Tags);
        Assert.Equal(1, telemetry.Measurements.Single(m => m.Tags.Contains(new("error_type", "500"))).Measurements["count"]);
    }

    [WindowsDesktopFact]
    public async Task AThousandUrlScanErrors_AreSentAtOnce()
    {
        var telemetry = new RecordingTelemetry();
        using var aggregator = new UrlScanErrorAggregator(Logs, telemetry, await TagProviderAsync(telemetry));

        for (int i = 0; i < FlushThreshold; i++)
        {
            aggregator.Record(UrlScanError(404, "Not found"));
        }

        Assert.Equal(FlushThreshold, Assert.Single(telemetry.Measurements).Measurements["count"]);
    }

    // URL scan errors carry the tags of the VPN connection, read from the program's settings (on the Windows desktop) and the
    // SDK stand-in: these tests run on Windows.
    private static Task<TelemetryTagProvider> TagProviderAsync(RecordingTelemetry telemetry)
    {
        return Task.Run(() =>
        {
            ISDKInternal sdk = new SDKBuilder<ISDKInternal>()
                .SetApiBaseUrl("http://127.0.0.1:9/")
                .SetLoggerProviders(new[] { Logs })
                .Create();
            AppSettingsManager settings = AppSettingsManager.GetInstance(NullLogger.Instance);
            var events = new EventAggregator();
            var locations = new LocationService(sdk, settings, events, Logs, new NarratorService(events, Logs), telemetry);
            return new TelemetryTagProvider(settings, locations, Logs, sdk);
        });
    }
}
