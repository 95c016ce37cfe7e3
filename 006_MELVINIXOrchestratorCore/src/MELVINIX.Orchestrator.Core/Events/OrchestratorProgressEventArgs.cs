using MELVINIX.Common.Enums;
using System;

namespace MELVINIX.Orchestrator.Core.Events
{
    /// <summary>
    /// Event arguments for OrchestratorProgress event
    /// </summary>
    public class OrchestratorProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Product access type being processed
        /// </summary>
        public ProductAccess ProductAccess { get; set; }

        /// <summary>
        /// Action being performed
        /// </summary>
        public RequestAction Action { get; set; }
        
        /// <summary>
        /// Progress percentage (0-100)
        /// </summary>
        public int? ProgressPercentage { get; set; }
        
        /// <summary>
        /// Current phase of the operation
        /// </summary>
        public OperationPhase Phase { get; set; }

        /// <summary>
        /// Timestamp of the progress update
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
