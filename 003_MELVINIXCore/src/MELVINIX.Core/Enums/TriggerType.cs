namespace MELVINIX.Core.Enums;

/// <summary>
/// Automatic is 0, the default; Explicit is 1.
/// </summary>
public enum TriggerType
{
    Automatic = 0, // captured automatically
    Explicit  // captured explicitly by user from bottom bar
}
