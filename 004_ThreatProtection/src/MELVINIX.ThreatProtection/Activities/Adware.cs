using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// An advertising or tracking address blocked by web protection.
    /// </summary>
    public class Adware : ThreatActivity
    {
        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) == ObserverKind.WebOp && TargetKindOf(activity) == ObjectKind.Adware &&
                   activity.Outcome != Outcome.Failed;
        }

        public override bool CanConvert(Detection detection)
        {
            return detection.ObjectType == ObjectKind.Adware;
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyAdwareDetected(this);
        }
    }
}
