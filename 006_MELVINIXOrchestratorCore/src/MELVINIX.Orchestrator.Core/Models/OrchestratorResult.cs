using System;
using MELVINIX.Common.Enums;

namespace MELVINIX.Orchestrator.Core.Models
{
    /// <summary>
    /// Result of an orchestrator operation
    /// </summary>
    public class OrchestratorResult
    {
        /// <summary>
        /// Operation success status
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// High-level result code
        /// </summary>
        public InstallerExitCode ResultCode { get; set; }

        /// <summary>
        /// Raw installer exit code
        /// </summary>
        public int? RawExitCode { get; set; }

        /// <summary>
        /// Error message if operation failed
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Execution time
        /// </summary>
        public TimeSpan ExecutionTime { get; set; }

        /// <summary>
        /// Additional details about the operation
        /// </summary>
        public string Details { get; set; } = string.Empty;

        /// <summary>
        /// Failure classification (e.g., "network_down", "disk_full", "unknown_failure").
        /// Empty when not classified.
        /// </summary>
        public string FailureClass { get; set; } = string.Empty;

        /// <summary>
        /// Version of the installed or updated product (populated on successful install/update operations)
        /// </summary>
        public string? Version { get; set; }
    }
}
