using Tpservices;

namespace MELVINIX.ThreatProtection.Enums
{
    /// <summary>
    /// State of the threat protection agent and of its Windows service. The agent's values are those of
    /// <see cref="AgentStatusEnum"/>, so an agent status casts to it.
    /// </summary>
    public enum AgentServiceStatus
    {
        NotRunning = (int)AgentStatusEnum.NotRunning,
        Initializing = (int)AgentStatusEnum.Initializing,
        Running = (int)AgentStatusEnum.Running,
        DriversNotReady = (int)AgentStatusEnum.DriversNotReady,
        InitializationError = (int)AgentStatusEnum.InitializationError,
        LicenseInvalid = (int)AgentStatusEnum.LicenseInvalid,
        NoFeaturesEnabled = (int)AgentStatusEnum.NoFeaturesEnabled,

        Unknown = 100,
        NotInstalled,
    }
}
