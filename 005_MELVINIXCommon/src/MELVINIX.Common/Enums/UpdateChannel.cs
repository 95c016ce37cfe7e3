namespace MELVINIX.Common.Enums;

public enum UpdateChannel
{
    /// <summary>
    /// Values follow listing order: Alpha 0, Beta 1, InternalBeta 2, Stable 3.
    /// </summary>
    Alpha,        // Early development builds (unstable)
    Beta,         // Public beta builds (testing new features)
    InternalBeta, // Internal preview builds (pre-public-beta testing)
    Stable        // Production-ready releases (recommended for all users)
}
