using MELVINIX.Common.Enums;
using MELVINIX.Orchestrator.Core.Enums;
using System;

namespace MELVINIX.Orchestrator.Core.Exceptions
{
    /// <summary>
    /// Exception thrown when orchestrator operations fail
    /// </summary>
    public class OrchestratorException : Exception
    {
        /// <summary>
        /// Installation status when exception occurred
        /// </summary>
        public OrchestratorStatus Status { get; }

        /// <summary>
        /// Installer exit code (if applicable)
        /// </summary>
        public InstallerExitCode? ExitCode { get; }

        /// <summary>
        /// Creates a new OrchestratorException
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="status">Installation status</param>
        /// <param name="exitCode">Installer exit code</param>
        public OrchestratorException(string message, OrchestratorStatus status, InstallerExitCode? exitCode = null) 
            : base(message)
        {
            Status = status;
            ExitCode = exitCode;
        }

        /// <summary>
        /// Creates a new OrchestratorException with inner exception
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="status">Installation status</param>
        /// <param name="innerException">Inner exception</param>
        /// <param name="exitCode">Installer exit code</param>
        public OrchestratorException(string message, OrchestratorStatus status, Exception innerException, InstallerExitCode? exitCode = null) 
            : base(message, innerException)
        {
            Status = status;
            ExitCode = exitCode;
        }

        /// <summary>
        /// Creates a new OrchestratorException with inner exception when the orchestrator status is not known
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="innerException">Inner exception</param>
        /// <param name="exitCode">Installer exit code</param>
        public OrchestratorException(string message, Exception innerException, InstallerExitCode? exitCode = null)
            : this(message, OrchestratorStatus.Unknown, innerException, exitCode)
        {
        }
    }
}
