namespace CyviNor.Enums;

/// <summary>
/// Represents the transition type to use when moving from one view (user control) to another view (user control) within the application.
/// </summary>
public enum TransitionType
{
    /// <summary>
    /// Default is 0 and is a separate member from Normal.
    /// </summary>
    Default,
    Normal,
    Up,
    Down,
    Right,
    RightReplace,
    Left,
    LeftReplace,
    Custom,
}
