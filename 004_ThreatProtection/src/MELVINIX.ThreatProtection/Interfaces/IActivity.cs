/*
 * Pairs an ActivityEvent with a timestamp. CanHandle returns a bool for an incoming event, and
 * Handle takes that event along with an IEventNotifier.
 */
using System;
using Tpservices;

namespace MELVINIX.ThreatProtection.Interfaces
{
    public interface IActivity
    {
        ActivityEvent ActivityEvent { get; }
        DateTime Timestamp { get; set; }

        bool CanHandle(ActivityEvent activity);
        void Handle(IEventNotifier eventNotifier, ActivityEvent activity);
    }
}
