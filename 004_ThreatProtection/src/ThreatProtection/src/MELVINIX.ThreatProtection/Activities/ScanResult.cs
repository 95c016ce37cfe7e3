using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// Scanned and blocked counts of one kind of object, as one protection layer counted them.
    /// </summary>
    public class ScanResult
    {
        public ObjectKind Kind { get; set; }
        public ObserverKind ObserverKind { get; set; }
        public long ScanCount { get; set; }
        public long ThreatCount { get; set; }

        public void Load(ScanResult result)
        {
            ScanCount = result.ScanCount;
            ThreatCount = result.ThreatCount;
        }

        public void Load(ObjectKind kind, ScanReport report)
        {
            Kind = kind;
            ScanCount = report.ScanCount;
            ThreatCount = report.BlockCount;
        }
    }
}
