/*
 * Maps installer outcomes to integer exit codes, mixing Windows Installer and system error values
 * with custom ranges. Custom codes are grouped by their top hex digit: 0x2 for installer checks,
 * 0x3 for timeouts and exceptions, 0x4 for the client service and generic action states, and 0x5
 * for file operations. Members are not in numeric order, and casting an int that is not listed
 * still gives a valid enum value with no name.
 */
namespace MELVINIX.Common.Enums;

public enum InstallerExitCode
{
    /// <summary>
    /// Negative sentinels sit outside both the Windows ranges and the custom ranges.
    /// </summary>
    Unknown = -1,
    OrchestratorConnectionLost = -2,

    // --- Windows Installer / OS ---
    Success = 0,
    Uninstalled = 1614,
    Failed = 1708,
    NotEnoughSpace = 1307,
    OutOfSpace = 1601,
    /// <summary>
    /// Values at or above 0x80000000 exceed int.MaxValue, so the unchecked cast wraps them to
    /// negative ints; 0x80070070 becomes -2147024784.
    /// </summary>
    DiskFull = unchecked((int)0x80070070),
    ServerNotResolved = unchecked((int)0x80072EE7),
    NetworkDisconnected = unchecked((int)0x80200010),
    ServerUnreachable = unchecked((int)0x80072EFD),
    ConnectionAborted = unchecked((int)0x80072EFE),
    PackageRejected = 1625,
    PackageBlocked = unchecked((int)0x800704EC),
    OSNotSupported = unchecked((int)0x800713EC),
    UserCanceled = 1602,
    UserCanceledOperation = 2322,
    UserExited = unchecked((int)0x80070642),
    AlreadyInstalled = 1638,
    RebootInitialized = 1641,
    RebootRequired = 3010,

    // --- Installer-specific exit codes ---
    InstallationAlreadyRunning = unchecked((int)0x80070652),
    /// <summary>
    /// These custom values fit in an int as written, so they stay positive.
    /// </summary>
    MissingParameters = unchecked((int)0x20000000),
    ConflictingDrivers = unchecked((int)0x20000001),
    FailedToRemoveDrivers = unchecked((int)0x20000002),
    InstallDirectoryNotExist = unchecked((int)0x20000003),
    CacheDirectoryNotExist = unchecked((int)0x20000004),
    RegistryPathNotExist = unchecked((int)0x20000005),
    BlockedByDownloadPolicy = unchecked((int)0x20000006),
    BlockedByUntrustedSignature = unchecked((int)0x20000007),

    // Test Installation page
    MissingAppName = unchecked((int)0x20000012),
    MissingInstallDir = unchecked((int)0x20000013),
    MissingCacheDir = unchecked((int)0x20000014),
    MissingRegistryKey = unchecked((int)0x20000015),

    // Dependency installs
    FailedDependencyInstallation = unchecked((int)0x20000020),
    InstallationTimeout = unchecked((int)0x30000001),
    InstallationException = unchecked((int)0x30000002),

    // Uninstallation
    NoUninstallerFound = unchecked((int)0x30000003),
    UninstallerFileNotFound = unchecked((int)0x30000004),
    UninstallationTimeout = unchecked((int)0x30000005),
    UninstallationException = unchecked((int)0x30000006),

    // --- Client service ---
    MutexAlreadyAcquired = unchecked((int)0x40000001),
    StartupFailed = unchecked((int)0x40000002),
    /// <summary>
    /// InvalidArguments takes 0x40000007, which comes after the generic statuses listed below it.
    /// </summary>
    InvalidArguments = unchecked((int)0x40000007),

    // --- Generic action statuses ---
    OperationCancelled = unchecked((int)0x40000003),
    OperationError = unchecked((int)0x40000004),
    InvalidOperationState = unchecked((int)0x40000005),
    OrchestratorCrash = unchecked((int)0x40000006),

    // --- File Operation ---
    BlockedByAntivirus = unchecked((int)0x50000001),
    AccessDenied = unchecked((int)0x50000002),
    FileQuarantined = unchecked((int)0x50000003),

    // Windows Service
    ServiceStopped = 1067,
    ServiceNotActive = unchecked((int)0x80070426),
    InitializationError = unchecked((int)0x8007045A),
    WindowsAccessDenied = unchecked((int)0x80070005),
    ErrorFileNotFound = 0x00000002,
    ErrorElevationRequired = unchecked((int)0x800702E4),
    ErrorInstallFailure = unchecked((int)0x80070643),
    RebootRequiredServiceMarkedForDeletion = unchecked((int)0x80070430)
}
