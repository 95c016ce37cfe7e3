using System;
using MELVINIX.ThreatProtection.Enums;

namespace MELVINIX.ThreatProtection.Attributes
{
    /// <summary>
    /// Agent states in which the marked operation may be sent to the agent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class RequiredStateAttribute : Attribute
    {
        public RequiredStateAttribute(params AgentServiceStatus[] allowedStates)
        {
            AllowedStates = allowedStates ?? Array.Empty<AgentServiceStatus>();
        }

        public AgentServiceStatus[] AllowedStates { get; }
    }
}
