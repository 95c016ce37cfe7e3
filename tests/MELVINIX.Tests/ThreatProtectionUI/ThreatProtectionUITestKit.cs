using System.Reflection;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Tpservices;
using Xunit;

namespace MELVINIX.Tests.ThreatProtectionUI;

/// <summary>
/// What the threat-protection screen tests share: activities read from agent events as the library reads them, and a
/// telemetry double that records what the program sends.
/// </summary>
internal static class ThreatProtectionUITestKit
{
    public static readonly ILoggerProvider Logs = NullLoggerProvider.Instance;

    public static ErrorActivity AgentError(string source, ObjectKind target, string error, int count, params string[] recentLogs)
    {
        var activityEvent = Event(ActivityEvent.Types.ObserverKind.ConfigOp, Outcome.Failed, target, source);
        activityEvent.Data[ActivityDataKeys.Error] = error;
        activityEvent.Data[ActivityDataKeys.Count] = count.ToString();
        if (recentLogs.Length > 0)
        {
            activityEvent.Data[ActivityDataKeys.RecentLogs] = System.Text.Json.JsonSerializer.Serialize(recentLogs);
        }

        var activity = new ErrorActivity();
        activity.Handle(IgnoringNotifier.Create(), activityEvent);
        return activity;
    }

    public static UrlScanError UrlScanError(int statusCode, string status)
    {
        var activityEvent = Event(ActivityEvent.Types.ObserverKind.WebOp, Outcome.Failed, ObjectKind.Url, "http://127.0.0.1:9/page");
        activityEvent.Data[ActivityDataKeys.StatusCode] = statusCode.ToString();
        activityEvent.Data[ActivityDataKeys.Status] = status;

        var activity = new UrlScanError();
        activity.Handle(IgnoringNotifier.Create(), activityEvent);
        return activity;
    }

    private static ActivityEvent Event(ActivityEvent.Types.ObserverKind observer, Outcome outcome, ObjectKind target, string sourceOrTargetId)
    {
        return new ActivityEvent
        {
            Observer = new ActivityEvent.Types.Observer { Kind = observer, Id = "test" },
            Action = ActivityEvent.Types.Action.Failed,
            Outcome = outcome,
            Source = new ActivityEvent.Types.Object { Kind = ObjectKind.Agent, Id = sourceOrTargetId },
            Target = new ActivityEvent.Types.Object { Kind = target, Id = sourceOrTargetId },
            At = 1_700_000_000,
        };
    }

    /// <summary>
    /// An event notifier that ignores what it is told: the tests read the activity itself.
    /// </summary>
    public class IgnoringNotifier : DispatchProxy
    {
        public static IEventNotifier Create() => Create<IEventNotifier, IgnoringNotifier>();

        protected override object Invoke(MethodInfo targetMethod, object[] args) => null;
    }
}
