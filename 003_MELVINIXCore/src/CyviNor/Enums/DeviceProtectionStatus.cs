namespace CyviNor.Enums;

/// <summary>
/// Values rise with coverage (NotEnabled 0, Partial 1, Full 2), so numeric comparison follows
/// coverage.
/// </summary>
public enum DeviceProtectionStatus
{
    /// <summary>
    /// Indicates no device protection enabled. E.g. all device protection options are Off.
    /// </summary>
    NotEnabled = 0,

    /// <summary>
    /// Indicates partial device protection. E.g. some device protection options are On, some are Off.
    /// </summary>
    Partial,

    /// <summary>
    /// Indicates full device protection enabled. E.g. all device protection options are On.
    /// </summary>
    Full
}
