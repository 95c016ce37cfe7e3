namespace CyviNor.Events;

/// <summary>
/// Queries all Navigation Commands supported by Browser/TP module in desktop.
/// </summary>
public static class ThreatProtectionNavigationCommands
{
    public const string ShowTabs = nameof(ShowTabs);
    /// <summary>
    /// Unlike the other two, the value differs from the member name: "RetryLicense".
    /// </summary>
    public const string RetryLicenseReason = "RetryLicense";
    public const string RetryLicenseOnly = nameof(RetryLicenseOnly);
}
