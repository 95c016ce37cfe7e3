/*
 * Top-level application screens, from account and login to threat protection.
 */
namespace CyviNor.Enums;

public enum ScreenType
{
    Account,
    Information,
    Login,
    Main,
    Servers,
    SecurityTools,
    Settings,
    Tutorial,
    Home,
    SecureBrowser,
    ThreatProtectionPro
}
