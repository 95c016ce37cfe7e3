namespace MELVINIX.ThreatProtection.Enums
{
    /// <summary>
    /// State of a scan kept in the agent's scan history.
    /// </summary>
    public enum ScanHistoryStatus
    {
        Running = 0,
        Completed,
        Stopped,
        Failed,
        Skipped,
    }
}
