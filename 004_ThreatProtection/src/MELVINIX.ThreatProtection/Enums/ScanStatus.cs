namespace MELVINIX.ThreatProtection.Enums
{
    /// <summary>
    /// State of a running scan as its activity events report it.
    /// </summary>
    public enum ScanStatus
    {
        InProgress = 0,
        Completed,
        Stopped,
        Failed,
        Skipped,
    }
}
