using System;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;
using ScanType = MELVINIX.ThreatProtection.Enums.ScanType;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// Progress or end of a scan started on demand or by a schedule.
    /// </summary>
    public class ScanActivity : Activity
    {
        public string ScanId { get; private set; }
        public ScanType Type { get; private set; }
        public ScanKind Kind { get; private set; }
        public ScanStatus Status { get; private set; }
        public int ScannedCount { get; private set; }
        public int DetectedCount { get; private set; }
        public int ScanPercent { get; private set; }
        public bool RebootRequired { get; private set; }

        /// <summary>
        /// Makes the terminal report of a scan that can no longer finish.
        /// </summary>
        public static ScanActivity CreateFailed(string scanId, ScanType scanType, int scannedCount, int detectedCount)
        {
            return new ScanActivity
            {
                ScanId = scanId,
                Type = scanType,
                Status = ScanStatus.Failed,
                ScannedCount = scannedCount,
                DetectedCount = detectedCount,
                Timestamp = DateTime.Now
            };
        }

        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) is ObserverKind.ScanOp or ObserverKind.SchScanOp &&
                   !IsFileKind(TargetKindOf(activity));
        }

        protected override void Load(ActivityEvent activity)
        {
            ScanId = activity.Data.GetString(ActivityDataKeys.ScanId);
            Type = ObserverOf(activity) == ObserverKind.SchScanOp ? ScanType.Scheduled : ScanType.Manual;
            Kind = activity.Data.GetEnum(ActivityDataKeys.ScanType, Tpservices.ScanType.Quick) switch
            {
                Tpservices.ScanType.Full => ScanKind.Full,
                Tpservices.ScanType.Custom => ScanKind.Custom,
                _ => ScanKind.Quick
            };
            Status = activity.Action switch
            {
                ActivityEvent.Types.Action.Completed => ScanStatus.Completed,
                ActivityEvent.Types.Action.Cancelled or ActivityEvent.Types.Action.Stopping => ScanStatus.Stopped,
                ActivityEvent.Types.Action.Failed => ScanStatus.Failed,
                ActivityEvent.Types.Action.Skipped => ScanStatus.Skipped,
                _ => ScanStatus.InProgress
            };
            ScannedCount = (int)activity.Data.GetLong(ActivityDataKeys.ScannedCount);
            DetectedCount = (int)activity.Data.GetLong(ActivityDataKeys.DetectedCount);
            ScanPercent = (int)activity.Data.GetLong(ActivityDataKeys.Progress);
            RebootRequired = activity.Data.GetBool(ActivityDataKeys.RebootRequired);
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyScanActivity(this);
        }

        public override string ToString()
        {
            return $"ScanId={ScanId}, Type={Type}, Kind={Kind}, Status={Status}, Scanned={ScannedCount}, Detected={DetectedCount}, Percent={ScanPercent}";
        }
    }
}
