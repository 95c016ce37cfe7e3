namespace CyviNor.Enums;

/// <summary>
/// Specified the action for which keyboard shortcuts can be used.
/// </summary>
public enum KeyboardShortcutType
{
    /// <summary>
    /// Connect is 0; adding members at the end keeps existing values.
    /// </summary>
    Connect,
    Disconnect,
    ServerListTab,
    SettingsTab,
    AccountTab,
    SecurityToolsTab,
    SecureBrowserTab,
    HomeTab,
    InformationTab,
}
