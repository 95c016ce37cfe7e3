namespace MELVINIX.ThreatProtection.Enums
{
    /// <summary>
    /// What a scan covers.
    /// </summary>
    public enum ScanKind
    {
        Quick = 0,
        Full,
        Custom,
    }
}
