using MELVINIX.Telemetry.Models;
using MELVINIX.Telemetry.Services;
using Sentry;
using Xunit;

namespace MELVINIX.Tests.Telemetry;

public class SentryEventFilterTests
{
    private static readonly SentryRemoteConfiguration RemoteConfig = new()
    {
        BlockedVersions = ["9.9"],
        BlockedMessages = ["noisy"],
        BlockedExceptionTypes = ["System.TimeoutException", "TaskCanceledException"]
    };

    [Theory]
    [InlineData("1.2", "A NOISY message", null, true)]
    [InlineData("1.2", "scan failed", "timeout", true)]
    [InlineData("1.2", "scan failed", "wrapped-cancel", true)]
    [InlineData("9.9", "scan failed", null, true)]
    [InlineData("1.2", "scan failed", "invalid-operation", false)]
    public void IsBlocked_FollowsTheRemoteBlockLists(string appVersionPrefix, string message, string exceptionKind, bool blocked)
    {
        Exception exception = exceptionKind switch
        {
            "timeout" => new TimeoutException(),
            "wrapped-cancel" => new InvalidOperationException("outer", new TaskCanceledException()),
            "invalid-operation" => new InvalidOperationException(),
            _ => null
        };
        var sentryEvent = new SentryEvent(exception) { Message = message };

        Assert.Equal(blocked, new SentryEventFilter(appVersionPrefix).IsBlocked(sentryEvent, RemoteConfig));
        Assert.False(new SentryEventFilter(appVersionPrefix).IsBlocked(sentryEvent, null));
    }
}
