/*
 * Threat protection screen tabs: activities, device, web, allowed items, quarantine and settings.
 */
namespace CyviNor.Enums
{
    public enum ScreenTab
    {
        ThreatProtectionActivities,
        ThreatProtectionDeviceProtection,
        ThreatProtectionWebProtection,
        ThreatProtectionAllowedItems,
        ThreatProtectionQuarantine,
        ThreatProtectionSettings
    }
}
