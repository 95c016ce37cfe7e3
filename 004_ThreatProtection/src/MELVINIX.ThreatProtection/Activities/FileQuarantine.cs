using System;
using System.ComponentModel;
using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// A file moved to quarantine: raised live, listed from the quarantine, or read back from the detection list.
    /// Quarantined items are removed automatically after <see cref="AutoRemovalDays"/> days.
    /// </summary>
    public class FileQuarantine : ThreatActivity, INotifyPropertyChanged
    {
        public const int AutoRemovalDays = 30;

        public FileQuarantine()
        {
        }

        public FileQuarantine(QuarantineItem item)
        {
            Id = item.Id;
            UniqueId = item.Id;
            Source = item.Filepath;
            ObjectKind = ObjectKind.File;
            Timestamp = ActivityData.FromUnixSeconds(item.Timestamp);
            Sha256Hash = item.HasSha256 ? item.Sha256 : null;
            Threats = item.HasThreat && !string.IsNullOrWhiteSpace(item.Threat)
                ? new[] { new Model.ThreatDescriptor(item.Threat, item.HasThreatName ? item.ThreatName : null) }
                : Array.Empty<Model.ThreatDescriptor>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the quarantine item id.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Gets whether active protection (on access) quarantined the file, rather than a scan.
        /// </summary>
        public bool IsOnAccessQuarantine { get; private set; }

        public DateTime AutoRemovalDate => Timestamp.AddDays(AutoRemovalDays);

        public bool IsExpired => DateTime.Now >= AutoRemovalDate;

        /// <summary>
        /// Tells bindings that the auto-removal date and expiry are to be read again.
        /// </summary>
        public void RefreshAutoRemoval()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoRemovalDate)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpired)));
        }

        public override bool CanHandle(ActivityEvent activity)
        {
            return IsFileKind(TargetKindOf(activity)) &&
                   (activity.Action == ActivityEvent.Types.Action.Quarantined || activity.Outcome == Outcome.Quarantined);
        }

        public override bool CanConvert(Detection detection)
        {
            return IsFileKind(detection.ObjectType) && detection.ActionTaken == Outcome.Quarantined;
        }

        protected override void Load(ActivityEvent activity)
        {
            base.Load(activity);
            IsOnAccessQuarantine = ObserverOf(activity) == ObserverKind.Ap;
        }

        protected override void LoadDetails(System.Collections.Generic.IDictionary<string, string> data)
        {
            base.LoadDetails(data);
            Id = data.GetString(ActivityDataKeys.QuarantineId);
            if (!string.IsNullOrEmpty(Id))
            {
                UniqueId = Id;
            }
        }

        protected override void LoadDetection(Detection detection)
        {
            IsOnAccessQuarantine = detection.ActionOrigin == FeatureType.ActiveProtection;
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyFileQuarantined(this);
        }
    }
}
