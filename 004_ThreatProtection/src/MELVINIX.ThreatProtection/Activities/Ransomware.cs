using System;
using MELVINIX.ThreatProtection.Interfaces;
using MELVINIX.ThreatProtection.Model;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// A process stopped by anti-ransomware, with the files it touched that the agent backed up.
    /// </summary>
    public class Ransomware : ProcessDetection
    {
        public RansomwareBackedUpFile[] BackedUpFiles { get; private set; } = Array.Empty<RansomwareBackedUpFile>();

        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) == ObserverKind.RansomProtectOp;
        }

        public override bool CanConvert(Detection detection)
        {
            return detection.ActionOrigin == FeatureType.RansomProtect;
        }

        protected override void LoadDetails(System.Collections.Generic.IDictionary<string, string> data)
        {
            base.LoadDetails(data);
            BackedUpFiles = data.GetJson<RansomwareBackedUpFile[]>(ActivityDataKeys.BackedUpFiles)
                            ?? Array.Empty<RansomwareBackedUpFile>();
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyRansomwareDetected(this);
        }
    }
}
