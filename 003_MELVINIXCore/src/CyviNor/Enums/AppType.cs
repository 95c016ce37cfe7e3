namespace CyviNor.Enums;

/// <summary>
/// For <see cref="ApplicationDetailsConverter"/> to distinguish Can Run on which type of application
/// </summary>
public enum AppType
{
    /// <summary>
    /// Unknown is 0, so an unset field reads as Unknown.
    /// </summary>
    Unknown,
    Win32,
    StoreApp,
    WindowsProgressiveWebApp,
    WindowsWebApp
}
