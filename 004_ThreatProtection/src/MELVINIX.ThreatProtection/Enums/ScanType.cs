namespace MELVINIX.ThreatProtection.Enums
{
    /// <summary>
    /// Where a scan was started from.
    /// </summary>
    public enum ScanType
    {
        Manual = 0,
        Scheduled,
    }
}
