using System.ComponentModel;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// Scanned and blocked counts of one kind of object, as one protection layer counted them.
    /// </summary>
    public class ScanResult : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ObjectKind Kind { get; set; }
        public ObserverKind ObserverKind { get; set; }
        public long ScanCount { get; set; }
        public long ThreatCount { get; set; }

        public void Load(ScanResult result)
        {
            ScanCount = result.ScanCount;
            ThreatCount = result.ThreatCount;
            RaiseScanCount();
            RaiseThreatCount();
        }

        public void Load(ObjectKind kind, ScanReport report)
        {
            Kind = kind;
            ScanCount = report.ScanCount;
            ThreatCount = report.BlockCount;
            RaiseScanCount();
            RaiseThreatCount();
        }

        /// <summary>
        /// Tells bound views that <see cref="ScanCount"/> changed.
        /// </summary>
        public void RaiseScanCount()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScanCount)));
        }

        /// <summary>
        /// Tells bound views that <see cref="ThreatCount"/> changed.
        /// </summary>
        public void RaiseThreatCount()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThreatCount)));
        }
    }
}
