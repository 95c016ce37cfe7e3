using MELVINIX.Common.Enums;
using System;

namespace MELVINIX.Orchestrator.Core.Events
{
    /// <summary>
    /// Event arguments for OrchestratorCompleted event
    /// </summary>
    public class OrchestratorCompletionEventArgs : EventArgs
    {
        /// <summary>
        /// Product access type
        /// </summary>
        public ProductAccess ProductAccess { get; set; }

        /// <summary>
        /// Whether the operation succeeded
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error message if operation failed
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Installer exit code
        /// </summary>
        public InstallerExitCode ExitCode { get; set; }

        /// <summary>
        /// Timestamp of the completion event
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Version of the installed or updated product
        /// </summary>
        public string? Version { get; set; }
    }
}
