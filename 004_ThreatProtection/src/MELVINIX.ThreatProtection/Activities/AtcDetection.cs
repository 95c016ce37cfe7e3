using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// A process stopped by advanced threat control.
    /// </summary>
    public class AtcDetection : ProcessDetection
    {
        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) == ObserverKind.AtcOp;
        }

        public override bool CanConvert(Detection detection)
        {
            return detection.ActionOrigin == FeatureType.Atc;
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyAtcDetected(this);
        }
    }
}
