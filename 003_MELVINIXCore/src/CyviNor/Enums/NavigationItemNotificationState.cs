namespace CyviNor.Enums;

/// <summary>
/// Represents the behavior of notification badge in side navigation bar
/// </summary>
public enum NavigationItemNotificationState
{
    /// <summary>
    /// Notification badge is never shown
    /// </summary>
    Hide,
    /// <summary>
    /// Notification badge is always visible. Hides once the item is selected.
    /// </summary>
    ShowAlways,
    /// <summary>
    /// Notification badge only visible onces and hides until its cleared.
    /// </summary>
    ShowUntilSelected,
}
