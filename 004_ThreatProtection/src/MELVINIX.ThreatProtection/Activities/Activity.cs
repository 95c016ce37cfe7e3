using System;
using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// An agent activity event read into a typed activity. <see cref="Handle"/> reads the event and raises the activity
    /// on the event notifier.
    /// </summary>
    public abstract class Activity : IActivity
    {
        public ActivityEvent ActivityEvent { get; protected set; }
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The local time of an agent timestamp (Unix seconds).
        /// </summary>
        public static DateTime ToLocalDateTime(long unixSeconds)
        {
            return ActivityData.FromUnixSeconds(unixSeconds);
        }

        public abstract bool CanHandle(ActivityEvent activity);

        public void Handle(IEventNotifier eventNotifier, ActivityEvent activity)
        {
            ActivityEvent = activity;
            Timestamp = ActivityData.FromUnixSeconds(activity.At);
            Load(activity);
            Notify(eventNotifier);
        }

        protected abstract void Load(ActivityEvent activity);

        protected abstract void Notify(IEventNotifier eventNotifier);

        protected static ActivityEvent.Types.ObserverKind ObserverOf(ActivityEvent activity)
        {
            return activity?.Observer?.Kind ?? ActivityEvent.Types.ObserverKind.UnknownObserver;
        }

        protected static ObjectKind? TargetKindOf(ActivityEvent activity)
        {
            return activity?.Target?.Kind;
        }

        protected static bool IsFileKind(ObjectKind? kind)
        {
            return kind is ObjectKind.File or ObjectKind.FileSha256;
        }
    }
}
