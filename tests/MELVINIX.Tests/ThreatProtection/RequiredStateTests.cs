using System.Runtime.CompilerServices;
using MELVINIX.ThreatProtection.Attributes;
using MELVINIX.ThreatProtection.Enums;
using Xunit;

namespace MELVINIX.Tests.ThreatProtection;

public class RequiredStateTests
{
    [Theory]
    [InlineData(AgentServiceStatus.Running, true)]
    [InlineData(AgentServiceStatus.LicenseInvalid, false)]
    [InlineData(AgentServiceStatus.Unknown, false)]
    public void RequiredState_GatesTheCallingMethod(AgentServiceStatus state, bool allowed)
    {
        var gate = new Gate { State = state };

        Assert.Equal(allowed, gate.Exclude());
        Assert.Equal(allowed, gate.Exclude("path"));
        Assert.True(gate.Ungated());
    }

    // Gated like ThreatProtectionService.SendSafeRequestAsync: the caller's RequiredState, looked up by method name.
    private sealed class Gate : AttributeCacheBase<RequiredStateAttribute, AgentServiceStatus[]>
    {
        public AgentServiceStatus State { get; set; }

        // The first overload carries no attribute: the value comes from the overload that does.
        public bool Exclude(int count) => IsAllowed();

        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public bool Exclude() => IsAllowed();

        public bool Exclude(string path) => IsAllowed();

        public bool Ungated() => IsAllowed();

        private bool IsAllowed([CallerMemberName] string caller = "")
        {
            AgentServiceStatus[] validStates = GetValue(caller);
            return validStates == null || validStates.Contains(State);
        }

        protected override AgentServiceStatus[] ComputeValueFromAttribute(RequiredStateAttribute attribute)
        {
            return attribute.AllowedStates;
        }
    }
}
