namespace MELVINIX.Common.Enums;

/// <summary>
/// High-level categories of installer exit codes, useful for analytics and troubleshooting.
/// </summary>
public enum ExitCodeCategory
{
    /// <summary>
    /// Unknown is 0, so it is also the default value of this enum.
    /// </summary>
    Unknown,
    Success,
    Failure,
    DiskSpace,
    Network,
    Package,
    System,
    UserAction,
    Reboot,
    ConcurrentOperation,
    Configuration,
    Driver,
    Timeout,
    Security,
}
