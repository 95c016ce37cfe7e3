using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// State of the virus definitions update: pushed by the agent, or read from the agent status.
    /// </summary>
    public class DefinitionStatus : Activity
    {
        public ThreatDefUpdateStatus Status { get; set; }
        public int TotalProgress { get; private set; }
        public bool IsOutdated { get; private set; }
        public bool IsDefUpdateFeatureActive { get; private set; }

        public static DefinitionStatus Load(DefUpdateInfo info, bool isDefUpdateFeatureActive)
        {
            return new DefinitionStatus
            {
                Status = info?.Status ?? ThreatDefUpdateStatus.UpdateIdle,
                TotalProgress = (int)(info?.TotalProgress ?? 0),
                IsOutdated = info?.VersionStatus == ThreatDefinitionVersionStatus.Outdated,
                IsDefUpdateFeatureActive = isDefUpdateFeatureActive,
                Timestamp = System.DateTime.Now
            };
        }

        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) == ObserverKind.DefUpdateOp;
        }

        protected override void Load(ActivityEvent activity)
        {
            Status = activity.Data.GetEnum(ActivityDataKeys.UpdateStatus, ThreatDefUpdateStatus.UpdateIdle);
            TotalProgress = (int)activity.Data.GetLong(ActivityDataKeys.Progress);
            IsOutdated = activity.Data.GetEnum(ActivityDataKeys.VersionStatus, ThreatDefinitionVersionStatus.VersionUnknown) ==
                         ThreatDefinitionVersionStatus.Outdated;
            // Only the definition update feature reports definition updates.
            IsDefUpdateFeatureActive = true;
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyDefinitionUpdateStatus(this);
        }

        public override string ToString()
        {
            return $"Status={Status}, TotalProgress={TotalProgress}, IsOutdated={IsOutdated}, IsDefUpdateFeatureActive={IsDefUpdateFeatureActive}";
        }
    }
}
