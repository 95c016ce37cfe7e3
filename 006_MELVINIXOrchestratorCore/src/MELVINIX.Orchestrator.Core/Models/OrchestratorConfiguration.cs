using System;
using System.IO;

namespace MELVINIX.Orchestrator.Core.Models
{
    /// <summary>
    /// Configuration for orchestrator operations
    /// </summary>
    public class OrchestratorConfiguration
    {
        /// <summary>
        /// Directory for log files
        /// </summary>
        public string? LogDirectory { get; set; }

        /// <summary>
        /// Logging level
        /// </summary>
        public string? LogLevel { get; set; }

        /// <summary>
        /// Name of the orchestrator executable
        /// </summary>
        public string ExecutableName { get; set; } = "CyviNor.Orchestrator.exe";

        /// <summary>
        /// Name of the orchestrator service process when not running as an executable
        /// </summary>
        public string? AppName { get; set; }

        /// <summary>
        /// Folder name for the orchestrator application
        /// </summary>
        public string AppfolderName { get; set; } = "Orchestrator";

        /// <summary>
        /// Default timeout for operations
        /// </summary>
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromMinutes(50);

        /// <summary>
        /// Whether to automatically shutdown the Orchestrator executable when idle.
        /// For testing/debugging, set to false to keep it running.
        /// </summary>
        public bool AutoShutdownAfterOperations { get; set; } = true;

        /// <summary>
        /// Time interval between health check runs
        /// </summary>
        public TimeSpan HealthCheckInterval { get; set; } = TimeSpan.FromMilliseconds(20000);

        /// <summary>
        /// Additional wait in milliseconds after a newly started orchestrator answered, before commands are sent (0 for none)
        /// </summary>
        public int StartupHealthCheckDelay { get; set; } = 1000;
    }
}
