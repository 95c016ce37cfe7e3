namespace MELVINIX.Orchestrator.Core.Enums
{
    /// <summary>
    /// Represents an operation the orchestrator performs on a product.
    /// </summary>
    public enum OrchestratorAction
    {
        /// <summary>
        /// These are the operation kinds run on a product. The members have no explicit values.
        /// </summary>
        Install,
        Update,
        Uninstall
    }
}
