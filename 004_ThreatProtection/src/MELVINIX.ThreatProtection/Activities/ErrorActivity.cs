using System;
using System.Collections.Generic;
using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// An error a part of the agent reported.
    /// </summary>
    public class ErrorActivity : Activity
    {
        public string Source { get; private set; }
        public ObjectKind TargetKind { get; private set; }
        public Outcome ActivityOutcome { get; private set; }
        public string Error { get; private set; }
        public string Exception { get; private set; }
        public int Count { get; private set; }
        public IReadOnlyList<string> RecentLogs { get; private set; } = Array.Empty<string>();

        public override bool CanHandle(ActivityEvent activity)
        {
            return activity.Action == ActivityEvent.Types.Action.Failed || activity.Outcome == Outcome.Failed;
        }

        protected override void Load(ActivityEvent activity)
        {
            Source = string.IsNullOrEmpty(activity.Source?.Id) ? ObserverOf(activity).ToString() : activity.Source.Id;
            TargetKind = activity.Target?.Kind ?? ObjectKind.Unknown;
            ActivityOutcome = activity.Outcome;
            Error = activity.Data.GetString(ActivityDataKeys.Error);
            Exception = activity.Data.GetString(ActivityDataKeys.Exception);
            Count = (int)activity.Data.GetLong(ActivityDataKeys.Count);
            RecentLogs = activity.Data.GetJson<string[]>(ActivityDataKeys.RecentLogs) ?? Array.Empty<string>();
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyErrorActivity(this);
        }

        public override string ToString()
        {
            return $"Source={Source}, TargetKind={TargetKind}, Outcome={ActivityOutcome}, Error={Error}, Count={Count}";
        }
    }
}
