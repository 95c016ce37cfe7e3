using System;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;

namespace MELVINIX.ThreatProtection.Activities
{
    /// <summary>
    /// Agent state: pushed by the agent, or read from the agent status.
    /// </summary>
    public class AgentStatusActivity : Activity
    {
        public AgentServiceStatus Status { get; private set; }
        public AgentServiceErrorCodes? ErrorCode { get; private set; }
        public int? InternalErrorCode { get; private set; }

        public static AgentStatusActivity Convert(AgentStatus status)
        {
            return new AgentStatusActivity
            {
                Status = (AgentServiceStatus)status.Status,
                ErrorCode = (AgentServiceErrorCodes)status.ErrorCode,
                InternalErrorCode = status.InternalErrorCode,
                Timestamp = DateTime.Now
            };
        }

        public override bool CanHandle(ActivityEvent activity)
        {
            return ObserverOf(activity) == ObserverKind.AgentOp && activity.Data.ContainsKey(ActivityDataKeys.AgentStatus);
        }

        protected override void Load(ActivityEvent activity)
        {
            Status = (AgentServiceStatus)activity.Data.GetEnum(ActivityDataKeys.AgentStatus, AgentStatusEnum.NotRunning);

            if (activity.Data.ContainsKey(ActivityDataKeys.ErrorCode))
            {
                ErrorCode = (AgentServiceErrorCodes)activity.Data.GetEnum(ActivityDataKeys.ErrorCode, AgentErrorCodes.AgentNone);
            }

            if (activity.Data.ContainsKey(ActivityDataKeys.InternalErrorCode))
            {
                InternalErrorCode = (int)activity.Data.GetLong(ActivityDataKeys.InternalErrorCode);
            }
        }

        protected override void Notify(IEventNotifier eventNotifier)
        {
            eventNotifier.NotifyAgentStatusChange(this);
        }

        public override string ToString()
        {
            return $"Status={Status}, ErrorCode={ErrorCode}, InternalErrorCode={InternalErrorCode}";
        }
    }
}
