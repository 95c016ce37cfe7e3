using System;
using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// Quarantined items older than a time were removed.
    /// </summary>
    public class QuarantineCleared : Activity
    {
        public DateTime ExpiredTimestamp { get; private set; }

        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) == ObserverKind.QuarantineOp && activity.Action == ActivityEvent.Types.Action.Cleanup;
        }

        protected override void Load(ActivityEvent activity)
        {
            ExpiredTimestamp = ActivityData.FromUnixSeconds(activity.Data.GetLong(ActivityDataKeys.ExpiredTimestamp));
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyQuarantineCleared(this);
        }
    }
}
