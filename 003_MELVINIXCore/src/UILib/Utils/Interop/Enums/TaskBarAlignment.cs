namespace UILib.Utils.Interop.Enums;

/// <summary>
/// Bottom is 0; the order differs from ABEdge, so convert between them by name, not by value.
/// </summary>
public enum TaskBarAlignment
{
    /// <summary>
    /// Task bar is located at bottom of the screen.
    /// </summary>
    Bottom,

    /// <summary>
    /// Task bar is located at the top of the screen.
    /// </summary>
    Top,

    /// <summary>
    /// Task bar is located at left side of the screen.
    /// </summary>
    Left,

    /// <summary>
    /// Task bar is located at right side of the screen.
    /// </summary>
    Right
}
