using System;
using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// Detections older than a time were removed from the history.
    /// </summary>
    public class HistoryCleared : Activity
    {
        public DateTime ExpiredTimestamp { get; private set; }

        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) == ObserverKind.HistoryOp && activity.Action == ActivityEvent.Types.Action.Cleanup;
        }

        protected override void Load(ActivityEvent activity)
        {
            ExpiredTimestamp = ActivityData.FromUnixSeconds(activity.Data.GetLong(ActivityDataKeys.ExpiredTimestamp));
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyHistoryCleared(this);
        }
    }
}
