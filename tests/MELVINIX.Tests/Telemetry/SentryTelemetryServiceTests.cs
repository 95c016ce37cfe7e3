using MELVINIX.Telemetry.Constants;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Factory;
using MELVINIX.Telemetry.Models;
using Xunit;

namespace MELVINIX.Tests.Telemetry;

public class SentryTelemetryServiceTests
{
    private sealed class TestTelemetryConfiguration : TelemetryConfiguration
    {
        public TestTelemetryConfiguration(string dsn, string cacheDirectory)
        {
            TelemetryConnectionString = dsn;
            EventCacheDirectoryPath = cacheDirectory;
        }

        public bool AnalyticsEnabled { get; set; } = true;

        public override string TelemetryConnectionString { get; }

        public override string ApplicationName => "MELVINIX.Tests";

        public override string EventCacheDirectoryPath { get; }

        public override bool IsDebugMode => false;

        public override SentryRemoteConfiguration RemoteConfig { get; set; }

        public override bool IsAnalyticsModeEnabled => AnalyticsEnabled;

        public override string GetRelease() => "melvinix-tests@1.0.0";
    }

    [Fact]
    public async Task FactoryService_SendsExceptionAndEventToTheRemoteDsn_AndDropsWhatIsBlockedOrDisabled()
    {
        using var server = new LocalHttpServer(_ => (200, "{}"));
        var cacheDirectory = Directory.CreateTempSubdirectory("melvinix-telemetry-").FullName;
        // The configured DSN leads nowhere: events must go to the DSN of the remote configuration.
        var configuration = new TestTelemetryConfiguration($"http://publickey@127.0.0.1:{LocalHttpServer.GetFreePort()}/1", cacheDirectory)
        {
            RemoteConfig = new SentryRemoteConfiguration
            {
                Dsn = $"http://publickey@127.0.0.1:{server.Port}/42",
                BlockedMessages = ["blocked-by-remote"]
            }
        };

        try
        {
            var telemetry = TelemetryServiceFactory.Instance.Create(TelemetryServiceType.Sentry, configuration, null);

            telemetry.RecordEvent("blocked-by-remote event");
            telemetry.RecordEvent(TelemetryConstants.Events.ScanStarted, new Dictionary<string, string> { { "scan_type", "quick" } }, null, TelemetryLevel.Warning);
            telemetry.RecordException(new InvalidOperationException("scan engine gone"), new Dictionary<string, string> { { "component", "agent" } });
            configuration.AnalyticsEnabled = false;
            telemetry.RecordEvent("sent while analytics off");

            Assert.True(await server.WaitForAsync(b => b.Contains(TelemetryConstants.Events.ScanStarted), TimeSpan.FromSeconds(20)), "event not received");
            Assert.True(await server.WaitForAsync(b => b.Contains("scan engine gone"), TimeSpan.FromSeconds(20)), "exception not received");
        }
        finally
        {
            TelemetryServiceFactory.Instance.Dispose();
            try { Directory.Delete(cacheDirectory, true); } catch (IOException) { }
        }

        var bodies = server.Requests.ToArray();
        Assert.All(bodies, r => Assert.Equal("/api/42/envelope/", r.Path));
        var eventBody = bodies.First(r => r.Body.Contains(TelemetryConstants.Events.ScanStarted)).Body;
        Assert.Contains("\"level\":\"warning\"", eventBody);
        Assert.Contains("\"scan_type\":\"quick\"", eventBody);
        Assert.Contains("\"release\":\"melvinix-tests@1.0.0\"", eventBody);
        var exceptionBody = bodies.First(r => r.Body.Contains("scan engine gone")).Body;
        Assert.Contains("\"type\":\"System.InvalidOperationException\"", exceptionBody);
        Assert.Contains("\"component\":\"agent\"", exceptionBody);
        Assert.DoesNotContain(bodies, r => r.Body.Contains("blocked-by-remote") || r.Body.Contains("sent while analytics off"));
    }
}
