using System;
using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// Other antivirus products the agent found on the device.
    /// </summary>
    public class AntivirusDetectionReport : Activity
    {
        public string[] Products { get; private set; } = Array.Empty<string>();

        public bool HasAntivirusConflict => Products.Length > 0;

        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) == ObserverKind.AgentOp && TargetKindOf(activity) == ObjectKind.Package;
        }

        protected override void Load(ActivityEvent activity)
        {
            Products = activity.Data.GetJson<string[]>(ActivityDataKeys.AntivirusProducts) ?? Array.Empty<string>();
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyAntivirusDetectionReport(this);
        }

        public override string ToString()
        {
            return $"Products={string.Join(", ", Products)}";
        }
    }
}
