using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// Web protection could not get the verdict of an address.
    /// </summary>
    public class UrlScanError : Activity
    {
        public string Source { get; private set; }
        public int StatusCode { get; private set; }
        public string Status { get; private set; }

        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) == ObserverKind.WebOp && activity.Outcome == Outcome.Failed;
        }

        protected override void Load(ActivityEvent activity)
        {
            Source = activity.Target?.Id;
            StatusCode = (int)activity.Data.GetLong(ActivityDataKeys.StatusCode);
            Status = activity.Data.GetString(ActivityDataKeys.Status);
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyUrlScanError(this);
        }

        public override string ToString()
        {
            return $"StatusCode={StatusCode}, Status={Status}";
        }
    }
}
