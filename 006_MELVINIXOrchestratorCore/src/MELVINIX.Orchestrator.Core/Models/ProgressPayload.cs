using MELVINIX.Common.Enums;
using System;

namespace MELVINIX.Orchestrator.Core.Models
{
    /// <summary>
    /// Progress update payload with enhanced information
    /// </summary>
    public class ProgressPayload
    {
        /// <summary>
        /// Current operation phase
        /// </summary>
        public OperationPhase Phase { get; set; }

        /// <summary>
        /// Progress percentage (0-100)
        /// </summary>
        public int? ProgressPercentage { get; set; }

        /// <summary>
        /// Additional details about the current phase
        /// </summary>
        public string Details { get; set; } = string.Empty;

        /// <summary>
        /// Timestamp of this progress update
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Optional message for specific status updates
        /// </summary>
        public string? Message { get; set; }
    }
}
