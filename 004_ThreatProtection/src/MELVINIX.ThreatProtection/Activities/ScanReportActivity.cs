using System;
using System.Linq;
using System.Text.Json.Serialization;
using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// The agent's periodic counts report: all-time and today's <see cref="ScanResult"/>s.
    /// </summary>
    internal class ScanReportActivity : Activity
    {
        public ScanResult[] Overall { get; private set; } = Array.Empty<ScanResult>();
        public ScanResult[] Today { get; private set; } = Array.Empty<ScanResult>();

        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) == ObserverKind.ActivityOp && TargetKindOf(activity) == ObjectKind.Report;
        }

        protected override void Load(ActivityEvent activity)
        {
            Overall = Read(activity, ActivityDataKeys.Overall);
            Today = Read(activity, ActivityDataKeys.Today);
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyScanReport(Overall, Today);
        }

        private static ScanResult[] Read(ActivityEvent activity, string key)
        {
            var entries = activity.Data.GetJson<Entry[]>(key) ?? Array.Empty<Entry>();

            return entries
                .Select(entry => new ScanResult
                {
                    ObserverKind = Enum.TryParse(entry.Observer, true, out ObserverKind observer) ? observer : ObserverKind.UnknownObserver,
                    Kind = Enum.TryParse(entry.Kind, true, out ObjectKind kind) ? kind : ObjectKind.Unknown,
                    ScanCount = entry.ScanCount,
                    ThreatCount = entry.BlockCount
                })
                .ToArray();
        }

        private class Entry
        {
            [JsonPropertyName("observer")]
            public string Observer { get; set; }

            [JsonPropertyName("kind")]
            public string Kind { get; set; }

            [JsonPropertyName("scanCount")]
            public long ScanCount { get; set; }

            [JsonPropertyName("blockCount")]
            public long BlockCount { get; set; }
        }
    }
}
