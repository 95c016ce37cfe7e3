using System;

namespace MELVINIX.Orchestrator.Core.Events
{
    /// <summary>
    /// Event arguments for OrchestratorHealthStatusChanged event
    /// </summary>
    public class OrchestratorHealthStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Whether the Orchestrator is healthy and responsive
        /// </summary>
        public bool IsHealthy { get; set; }

        /// <summary>
        /// Timestamp of the health check
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Whether the Orchestrator executable is running
        /// </summary>
        public bool ProcessRunning { get; set; }

        /// <summary>
        /// Additional health status details
        /// </summary>
        public string? Details { get; set; }
    }
}
