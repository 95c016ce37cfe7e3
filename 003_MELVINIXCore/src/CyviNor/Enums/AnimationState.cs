namespace CyviNor.Enums;

/// <summary>
/// Represents the animation state when IP address button state changes.
/// </summary>
public enum AnimationState
{
    /// <summary>
    /// States the IP address button animates between; Connected is 0.
    /// </summary>
    Connected,
    Connect,
    Resized,
    Disconnected
}
