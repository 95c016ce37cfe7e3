using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// Network traffic blocked as an attack.
    /// </summary>
    public class NetworkAttack : ThreatActivity
    {
        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) == ObserverKind.NetworkOp;
        }

        public override bool CanConvert(Detection detection)
        {
            return detection.ObjectType is ObjectKind.Network or ObjectKind.IpAddress;
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyNetworkAttackDetected(this);
        }
    }
}
