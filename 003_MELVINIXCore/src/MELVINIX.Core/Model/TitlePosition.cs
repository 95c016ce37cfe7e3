namespace MELVINIX.Core.Model;

/// <summary>
/// Represents the position of the title within a user control.
/// </summary>
public enum TitlePosition
{
    /// <summary>
    /// TopLeft is 0, so it is the default position.
    /// </summary>
    TopLeft,
    TopCenter,
    TopRight,
}
