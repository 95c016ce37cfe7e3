namespace CyviNor.Enums;

/// <summary>
/// Represent the type of settings being displayed on the settings view.
/// Each setting type serves as tab on settings view.
/// </summary>
public enum SettingType
{
    /// <summary>
    /// General application settings.
    /// Connection: NotificationsReconnect,
    /// NotificationsChangeDns, NotificationsRemoveThreats, NotificationsTurnVpnBack, NotificationsBlockThreat, NotificationsVpnConnect, NotificationsVpnDisonnect, LaunchCyvinorAtStartup, LaunchCyvinorAtStartupMinimize, MinimizeToSystemTray, CloseToSystemTray
    /// </summary>
    Application,

    /// <summary>
    /// Connection specific settings.
    /// Connection: AutosecureRemember
    /// </summary>
    Connection,

    /// <summary>
    /// Protocol specific settings.
    /// </summary>
    Protocol,

    /// <summary>
    /// Network protection specific settings.
    /// Connection: FirewallProtection
    /// </summary>
    NetworkSecurity,

    /// <summary>
    /// Means split tunneling settings.
    /// Connection: ExceptDomainAddresses
    /// </summary>
    SplitTunneling
}
