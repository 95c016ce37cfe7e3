using MELVINIX.Common.Enums;
using System;

namespace MELVINIX.Orchestrator.Core.Models
{
    /// <summary>
    /// Progress payload with operation context for event handling
    /// </summary>
    public class OrchestratorProgressContext
    {
        /// <summary>
        /// Progress data
        /// </summary>
        public ProgressPayload? Progress { get; set; }

        /// <summary>
        /// Operation identifier
        /// </summary>
        public string? OperationId { get; set; }

        /// <summary>
        /// Product access for context
        /// </summary>
        public ProductAccess ProductAccess { get; set; }

        /// <summary>
        /// Request action for context
        /// </summary>
        public RequestAction Action { get; set; }
    }
}
