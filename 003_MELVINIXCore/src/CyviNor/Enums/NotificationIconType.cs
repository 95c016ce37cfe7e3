namespace CyviNor.Enums;

/// <summary >
/// Defines the type of notification icon for In app notification for different severity levels.
/// </summary >
public enum NotificationIconType
{
    /// <summary >
    /// No icon is displayed.
    /// </summary >
    NoIcon,

    /// <summary >
    /// A warning icon, indicating a potential issue.
    /// </summary >
    Warning,

    /// <summary >
    /// An informational icon.
    /// </summary >
    Info,

    /// <summary >
    /// An error icon, indicating a critical error.
    /// </summary >
    Error
}
