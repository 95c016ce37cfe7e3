using MELVINIX.Common.Enums;
using MELVINIX.Orchestrator.Core.Enums;
using System;

namespace MELVINIX.Orchestrator.Core.Exceptions
{
    /// <summary>
    /// Exception thrown when the orchestrator command line exceeds the length Windows accepts
    /// </summary>
    public class OrchestratorCommandLineTooLongException : OrchestratorException
    {
        /// <summary>
        /// Length of the rejected command line
        /// </summary>
        public int Length { get; }

        /// <summary>
        /// Creates a new OrchestratorCommandLineTooLongException
        /// </summary>
        /// <param name="length">Length of the rejected command line</param>
        public OrchestratorCommandLineTooLongException(int length)
            : base($"Orchestrator command line is too long ({length} characters)", OrchestratorStatus.NotRunning, InstallerExitCode.InvalidArguments)
        {
            Length = length;
        }
    }
}
