using MELVINIX.Common.Enums;
using System;

namespace MELVINIX.Orchestrator.Core.Events
{
    /// <summary>
    /// Event arguments for OrchestratorProcessCrashed event
    /// </summary>
    public class OrchestratorProcessCrashedEventArgs : EventArgs
    {
        /// <summary>
        /// Exit code from the crashed process
        /// </summary>
        public InstallerExitCode ExitCode { get; set; }

        /// <summary>
        /// Additional details about the crash
        /// </summary>
        public string? CrashDetails { get; set; }
    }
}
