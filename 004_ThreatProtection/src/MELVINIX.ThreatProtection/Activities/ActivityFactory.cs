using System;
using System.Linq;
using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// Turns the agent's activity events into typed activities and its detections into threats.
    /// The order of the lists decides which activity an event becomes (see <see cref="ActivityDataKeys"/>).
    /// </summary>
    public class ActivityFactory
    {
        private static readonly Func<Activity>[] ActivityTypes =
        {
            () => new AgentStatusActivity(),
            () => new AntivirusDetectionReport(),
            () => new DefinitionStatus(),
            () => new ScanReportActivity(),
            () => new ProtectionBlockedCounts(),
            () => new QuarantineCleared(),
            () => new HistoryCleared(),
            () => new AtcDetection(),
            () => new Exploit(),
            () => new Ransomware(),
            () => new FileQuarantine(),
            () => new UrlScanError(),
            () => new FileBlockedDownload(),
            () => new Adware(),
            () => new WebMalware(),
            () => new NetworkAttack(),
            () => new FileMalware(),
            () => new ScanActivity(),
            () => new ErrorActivity(),
        };

        private static readonly ThreatActivity[] ThreatTypes =
        {
            new AtcDetection(),
            new Exploit(),
            new Ransomware(),
            new FileQuarantine(),
            new Adware(),
            new FileBlockedDownload(),
            new NetworkAttack(),
            new WebMalware(),
            new FileMalware(),
        };

        /// <summary>
        /// Reads the event into the activity it belongs to and raises that activity on the notifier.
        /// </summary>
        /// <returns>The activity raised; null when no activity handles the event.</returns>
        public IActivity Handle(IEventNotifier eventNotifier, ActivityEvent activityEvent)
        {
            if (activityEvent == null)
            {
                return null;
            }

            Activity activity = ActivityTypes
                .Select(create => create())
                .FirstOrDefault(candidate => candidate.CanHandle(activityEvent));

            if (activity == null)
            {
                return null;
            }

            activity.Handle(eventNotifier, activityEvent);
            eventNotifier.NotifyActivityEvent(activity);

            return activity;
        }

        /// <summary>
        /// Turns a detection of the agent's lists into a threat; null when no threat type matches.
        /// </summary>
        public IThreat Convert(Detection detection)
        {
            if (detection == null)
            {
                return null;
            }

            return ThreatTypes.FirstOrDefault(threat => threat.CanConvert(detection))?.Convert(detection);
        }
    }
}
