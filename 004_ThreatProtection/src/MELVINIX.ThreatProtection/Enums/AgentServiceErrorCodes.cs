using Tpservices;

namespace MELVINIX.ThreatProtection.Enums
{
    /// <summary>
    /// Error reported with the agent status; values are those of <see cref="AgentErrorCodes"/>.
    /// </summary>
    public enum AgentServiceErrorCodes
    {
        AgentNone = (int)AgentErrorCodes.AgentNone,
        AgentSdkFailure = (int)AgentErrorCodes.AgentSdkFailure,
        AgentConfigurationFailure = (int)AgentErrorCodes.AgentConfigurationFailure,
        AgentConnectionFailure = (int)AgentErrorCodes.AgentConnectionFailure,
        AgentFileSystemFailure = (int)AgentErrorCodes.AgentFileSystemFailure,
        AgentUpdateFailure = (int)AgentErrorCodes.AgentUpdateFailure,
        AgentDefinitionFailure = (int)AgentErrorCodes.AgentDefinitionFailure,
        AgentUnknownFailure = (int)AgentErrorCodes.AgentUnknownFailure,
        AgentMaxRestartsReached = (int)AgentErrorCodes.AgentMaxRestartsReached,
        AgentNoFeaturesEnabled = (int)AgentErrorCodes.AgentNoFeaturesEnabled,
        LicenseValidationFailed = 101,
        AgentServiceNotRunning = 102,
    }
}
