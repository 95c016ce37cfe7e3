using MELVINIX.Telemetry.Services;
using Xunit;

namespace MELVINIX.Tests.Telemetry;

public class TelemetryRemoteConfigServiceTests
{
    private const string GoodDocument = "{\"dsn\":\"http://key@127.0.0.1:9/7\",\"tracesSampleRate\":0.25,\"blockedMessages\":[\"noisy\"]}";
    private const string BadDocument = "{\"dsn\": \"http://key@127.0.0.1:9/7\"";

    [Theory]
    [InlineData("/good", "http://key@127.0.0.1:9/7")]
    [InlineData("/bad", null)]
    public void Fetch_ReturnsTheServedConfiguration_OrNoneForABadDocument(string path, string expectedDsn)
    {
        using var server = new LocalHttpServer(p => (200, p == "/good" ? GoodDocument : BadDocument));

        var config = TelemetryRemoteConfigService.Fetch($"http://127.0.0.1:{server.Port}{path}", 5);

        Assert.Equal(expectedDsn, config?.Dsn);
        if (expectedDsn != null)
        {
            Assert.Equal(0.25, config.TracesSampleRate);
            Assert.Equal(["noisy"], config.BlockedMessages);
        }
    }

    [Theory]
    [InlineData(GoodDocument, "http://key@127.0.0.1:9/7")]
    [InlineData(BadDocument, null)]
    public void TryLoadLocal_ReadsTheFile_OrNoneForABadDocument(string content, string expectedDsn)
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, content);

            Assert.Equal(expectedDsn, TelemetryRemoteConfigService.TryLoadLocal(path)?.Dsn);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
