using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// A download blocked by web protection.
    /// </summary>
    public class FileBlockedDownload : ThreatActivity
    {
        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) == ObserverKind.WebOp && IsFileKind(TargetKindOf(activity)) &&
                   activity.Outcome != Outcome.Failed;
        }

        public override bool CanConvert(Detection detection)
        {
            return detection.ActionOrigin == FeatureType.WebProtection && IsFileKind(detection.ObjectType);
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyFileDownloadBlocked(this);
        }
    }
}
