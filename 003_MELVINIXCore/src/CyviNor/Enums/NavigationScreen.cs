namespace CyviNor.Enums;

/// <summary>
/// Represents which screen on the Browser UI we need to navigate and show to user.
/// For example: <see cref="AddBrowserTabView"/> refers to add new tab view which holds collection of browser tab(s).
/// </summary>
public enum NavigationScreen
{
    /// <summary>
    /// Represents no navigation target and is used as a default.
    /// </summary>
    None = 0,

    /// <summary>
    /// Navigate to Updates view
    /// </summary>
    Updates,

    /// <summary>
    /// Navigate to Add Browser Tab view
    /// </summary>
    AddBrowserTabView,

    /// <summary>
    /// Base system doesn't support Browser/Browser runtime installation or update. Hence shows warning to refresh and revisit.
    /// </summary>
    BrowserUpgradeRefreshView,

    /// <summary>
    /// User is on Win7 and doesn't satisfy minimum version requirement for Browser runtime installation or update.
    /// </summary>
    BrowserUpgradeView,

    /// <summary>
    /// Navigate to Browser Tab view
    /// </summary>
    BrowserTabView,

    /// <summary>
    /// Navigate to Browser session expired view
    /// </summary>
    BrowserSessionExpiredView,

    /// <summary>
    /// Navigate to Browser runtime installation view.
    /// </summary>
    BrowserRuntimeInstallerView,

    /// <summary>
    /// User doesn't have permission to access browser feature.
    /// </summary>
    BrowserNoAccessView,
}
