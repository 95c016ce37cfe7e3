namespace MELVINIX.Core.Modules.ThreatProtection.ErrorProvider
{
    /// <summary>
    /// Where an error shown on the threat-protection error screen comes from; each <see cref="ErrorProvider"/> serves one.
    /// </summary>
    public enum ErrorSource
    {
        /// <summary>
        /// The managed-product installer (install, update, uninstall exit codes).
        /// </summary>
        ManagedProduct,

        /// <summary>
        /// The threat-protection agent and its Windows service.
        /// </summary>
        AgentService,
    }
}
