/*
 * Kinds of device scan, from a general scan to anti-ransomware.
 */
namespace MELVINIX.Core.Modules.ThreatProtection.Models;

public enum DeviceScanType
{
    DeviceScan,
    ActiveProtectionScan,
    AdvancedActiveProtection,
    AntiExploit,
    AntiRansomware
}
