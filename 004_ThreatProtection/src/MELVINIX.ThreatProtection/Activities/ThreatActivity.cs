using System;
using MELVINIX.ThreatProtection.Interfaces;
using MELVINIX.ThreatProtection.Model;
using Tpservices;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// A detection: raised live from an activity event, or read back from the agent's detection list.
    /// </summary>
    public abstract class ThreatActivity : Activity, IThreat
    {
        public string Source { get; protected set; }
        public ThreatDescriptor[] Threats { get; set; } = Array.Empty<ThreatDescriptor>();
        public ObjectKind ObjectKind { get; protected set; }
        public string ReportId { get; protected set; }
        public string UniqueId { get; protected set; } = Guid.NewGuid().ToString();
        public string Sha256Hash { get; protected set; }

        public abstract bool CanConvert(Detection detection);

        public IThreat Convert(Detection detection)
        {
            var threat = (ThreatActivity)Activator.CreateInstance(GetType());
            threat.Timestamp = ActivityData.FromUnixSeconds(detection.Timestamp);
            threat.ObjectKind = detection.ObjectType;
            threat.Source = detection.ObjectName;
            threat.LoadDetails(detection.AdditionalDetails);
            threat.LoadDetection(detection);
            return threat;
        }

        protected override void Load(ActivityEvent activity)
        {
            ObjectKind = activity.Target?.Kind ?? ObjectKind.Unknown;
            Source = activity.Target?.Id;
            LoadDetails(activity.Data);
        }

        /// <summary>
        /// Reads what the event data and the detection details have in common.
        /// </summary>
        protected virtual void LoadDetails(System.Collections.Generic.IDictionary<string, string> data)
        {
            string threats = data.GetString(ActivityDataKeys.Threats);
            Threats = string.IsNullOrWhiteSpace(threats) ? Array.Empty<ThreatDescriptor>() : ThreatDescriptor.FromJsonArray(threats);
            Sha256Hash = data.GetString(ActivityDataKeys.Sha256);
            ReportId = data.GetString(ActivityDataKeys.ReportId);
        }

        /// <summary>
        /// Reads what only a detection of the agent's list carries.
        /// </summary>
        protected virtual void LoadDetection(Detection detection)
        {
        }
    }
}
