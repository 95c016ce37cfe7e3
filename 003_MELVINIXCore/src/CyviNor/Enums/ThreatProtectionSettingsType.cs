using System;

namespace CyviNor.Enums;

/// <summary>
/// Defines the groups of individual settings offered
/// for each type of threat protection. 
/// </summary>
[Flags]
public enum ThreatProtectionSettingsType
{
    /// <summary>
    /// Zero value: no setting group selected, and HasFlag(None) is always true.
    /// </summary>
    None = 0,

    /// <summary>
    /// Settings that enable and disable ad-blocking behavior
    /// and tracker blocking.
    /// </summary>
    AdBlocking = 1 << 0,

    /// <summary>
    /// Setting that enable and disable blocking of suspicious links.
    /// </summary>
    SuspiciousLinkBlocking = 1 << 1,

    /// <summary>
    /// Setting that enable and disable blocking of network traffic.
    /// </summary>
    NetworkTrafficBlocking = 1 << 3,

    /// <summary>
    /// Setting that enables and disables incognito browsing mode.
    /// </summary>
    IncognitoMode = 1 << 4,

    /// <summary>
    /// Setting that enables and disables device protection behavior.
    /// </summary>
    ActiveProtection = 1 << 5,

    /// <summary>
    /// Setting that enables and disables scan-over-battery behavior. 
    /// </summary>
    ScanOverBattery = 1 << 6,

    /// <summary>
    /// Setting that enables and disables advanced active protection behavior.
    /// </summary>
    AdvancedActiveProtection = 1 << 8,

    /// <summary>
    /// Setting that enables and disables anti-exploitation behavior.
    /// </summary>
    AntiExploit = 1 << 9,

    /// <summary>
    /// Setting that enables and disables anti-ransomware behavior.
    /// </summary>
    AntiRansomware = 1 << 10,

    /// <summary>
    /// Grouping of settings related to web protection.
    /// (AdBlocking | SuspiciousLinkBlocking | NetworkTrafficBlocking)
    /// </summary>
    WebProtection = AdBlocking | SuspiciousLinkBlocking | NetworkTrafficBlocking,

    /// <summary>
    /// Grouping of settings related to device protection.
    /// (ActiveProtection | ScanOverBattery)
    /// </summary>
    DeviceProtection = ActiveProtection | ScanOverBattery,

    /// <summary>
    /// Grouping of settings related to process monitoring.
    /// (AdvancedActiveProtection | AntiExploit | AntiRansomware)
    /// </summary>
    ProcessMonitoring = AdvancedActiveProtection | AntiExploit | AntiRansomware,
}
