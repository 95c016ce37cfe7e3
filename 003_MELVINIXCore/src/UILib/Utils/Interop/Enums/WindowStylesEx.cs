namespace UILib.Utils.Interop.Enums;

/// <summary>
/// Extended window styles (GWL_EXSTYLE bits).
/// </summary>
public static class WindowStylesEx
{
    /// <summary>
    /// A tool window: no task bar button, not in the Alt+Tab list.
    /// </summary>
    public const int WS_EX_TOOLWINDOW = 0x00000080;
}
