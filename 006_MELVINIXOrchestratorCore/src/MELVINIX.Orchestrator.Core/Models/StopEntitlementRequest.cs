namespace MELVINIX.Orchestrator.Core.Models
{
    /// <summary>
    /// Request to stop the orchestrator process working on an entitlement
    /// </summary>
    public class StopEntitlementRequest
    {
        /// <summary>
        /// Entitlement whose operation is stopped
        /// </summary>
        public string EntitlementName { get; set; } = string.Empty;

        /// <summary>
        /// Managed products registry path of the entitlement (empty when not needed)
        /// </summary>
        public string RegistryPath { get; set; } = string.Empty;
    }
}
