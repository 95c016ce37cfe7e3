/*
 * Holds debug overrides for definition updates and the agent error code, read from configuration
 * by Load.
 */
using MELVINIX.ThreatProtection.Enums;

using Microsoft.Extensions.Configuration;

namespace MELVINIX.ThreatProtection.Settings;

public class DebugSettings
{
    public DefinitionUpdateSettingsSection DefinitionUpdate { get; set; } = new();

    public AgentServiceErrorCodes? AgentErrorCode { get; set; }
    
    public void Load(IConfiguration configuration)
    {
        // Get returns null when the section is missing, which replaces the default instance
        // created above.
        DefinitionUpdate = configuration.GetSection(nameof(DefinitionUpdate)).Get<DefinitionUpdateSettingsSection>();
        // A missing key gives null; a present value is bound to the enum.
        AgentErrorCode = configuration.GetValue<AgentServiceErrorCodes?>(nameof(AgentErrorCode));
    }
}

public class DefinitionUpdateSettingsSection
{
    /// <summary>
    /// Null means no value was configured, as opposed to an explicit false.
    /// </summary>
    public bool? IsOutdated { get; set; }
}
