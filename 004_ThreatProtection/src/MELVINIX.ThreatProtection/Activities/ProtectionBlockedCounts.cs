using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// Threats blocked so far by device scans and by active protection.
    /// </summary>
    public class ProtectionBlockedCounts : Activity
    {
        public long DeviceProtectionBlocked { get; private set; }
        public long ActiveProtectionBlocked { get; private set; }

        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) == ObserverKind.ActivityOp && TargetKindOf(activity) == ObjectKind.Item;
        }

        protected override void Load(ActivityEvent activity)
        {
            DeviceProtectionBlocked = activity.Data.GetLong(ActivityDataKeys.DeviceProtectionBlocked);
            ActiveProtectionBlocked = activity.Data.GetLong(ActivityDataKeys.ActiveProtectionBlocked);
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyProtectionBlockedCounts(this);
        }
    }
}
