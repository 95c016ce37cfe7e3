using MELVINIX.Common.Enums;
using System;

namespace MELVINIX.Orchestrator.Core.Models
{
    /// <summary>
    /// Represents a status update from an operation
    /// </summary>
    public class StatusUpdate
    {
        /// <summary>
        /// Operation identifier
        /// </summary>
        public string OperationId { get; set; } = string.Empty;

        /// <summary>
        /// Current operation phase
        /// </summary>
        public OperationPhase Phase { get; set; }

        /// <summary>
        /// Progress percentage (0-100)
        /// </summary>
        public int? ProgressPercentage { get; set; }

        /// <summary>
        /// Status message
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Timestamp of the update
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Whether this update represents an error
        /// </summary>
        public bool? IsError { get; set; }
    }
}
