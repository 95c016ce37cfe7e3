namespace MELVINIX.Orchestrator.Core.Enums
{
    /// <summary>
    /// Represents the current status of the orchestrator process.
    /// </summary>
    public enum OrchestratorStatus
    {
        /// <summary>
        /// The first four describe an existing process. The rest are causes of startup failure.
        /// </summary>
        NotRunning,
        Running,
        Unresponsive,
        Unknown,
        MutexAlreadyAcquired,
        BlockedByAntivirus,
        AccessDenied,
        FileQuarantined
    }
}
