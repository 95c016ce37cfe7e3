/*
 * Holds a fixed, read-only table that gives every known installer exit code a display name, a
 * short description, the corrective action to show the user, a retry flag and a category. A raw
 * integer from an installer process goes through ToExitCode first, and any query then goes through
 * GetExitCodeInfo. IsRetryable, IsSuccess and RequiresReboot all read their answer from that one
 * lookup, so the table alone decides them. An enum member that is left out of the table falls back
 * to a generated entry in the Unknown category, and all three checks then return false for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVINIX.Common.Installation
{
    /// <summary>
    /// Utility class for working with InstallerExitCode enum values
    /// </summary>
    public static class InstallerExitCodes
    {
        /// <summary>
        /// Dictionary containing all exit codes with their detailed information
        /// </summary>
        private static readonly Dictionary<Enums.InstallerExitCode, ExitCodeInfo> _exitCodes = new()
        {
            // SUCCESS CODES
            [Enums.InstallerExitCode.Unknown] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.Unknown,
                Name = "Unknown",
                Description = "Unknown or unrecognized exit code",
                CorrectiveAction = "Contact support with error details",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Unknown
            },
            [Enums.InstallerExitCode.Success] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.Success,
                Name = "Success",
                Description = "Succeed",
                CorrectiveAction = "No action required - installation completed successfully",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Success
            },
            [Enums.InstallerExitCode.Uninstalled] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.Uninstalled,
                Name = "Uninstalled",
                Description = "Uninstalled",
                CorrectiveAction = "No action required - uninstallation completed successfully",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Success
            },
            [Enums.InstallerExitCode.OrchestratorConnectionLost] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.OrchestratorConnectionLost,
                Name = "OrchestratorConnectionLost",
                Description = "Lost connection to orchestrator process. The orchestrator may have crashed or been terminated unexpectedly",
                CorrectiveAction = "Please try the operation again. If the problem persists, restart the application",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Failure
            },

            // FAILURE CODES
            [Enums.InstallerExitCode.Failed] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.Failed,
                Name = "Failed",
                Description = "Failed",
                CorrectiveAction = "Check system requirements and try reinstalling. Contact support if issue persists",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Failure
            },
            [Enums.InstallerExitCode.NotEnoughSpace] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.NotEnoughSpace,
                Name = "NotEnoughSpace",
                Description = "Not enough space",
                CorrectiveAction = "Free up disk space and retry installation",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.DiskSpace
            },
            [Enums.InstallerExitCode.OutOfSpace] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.OutOfSpace,
                Name = "OutOfSpace",
                Description = "Out of space",
                CorrectiveAction = "Free up disk space and retry installation",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.DiskSpace
            },
            [Enums.InstallerExitCode.DiskFull] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.DiskFull,
                Name = "DiskFull",
                Description = "Disk is full",
                CorrectiveAction = "Free up disk space and retry installation",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.DiskSpace
            },
            [Enums.InstallerExitCode.ServerNotResolved] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.ServerNotResolved,
                Name = "ServerNotResolved",
                Description = "Server not resolved",
                CorrectiveAction = "Check internet connection and DNS settings. Retry installation after fixing the issues.",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Network
            },
            [Enums.InstallerExitCode.NetworkDisconnected] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.NetworkDisconnected,
                Name = "NetworkDisconnected",
                Description = "Network disconnected",
                CorrectiveAction = "Ensure stable internet connection and retry installation",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Network
            },
            [Enums.InstallerExitCode.ServerUnreachable] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.ServerUnreachable,
                Name = "ServerUnreachable",
                Description = "Server is unreachable",
                CorrectiveAction = "Check internet connection and firewall settings. Try again later",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Network
            },
            [Enums.InstallerExitCode.ConnectionAborted] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.ConnectionAborted,
                Name = "ConnectionAborted",
                Description = "Aborted connection",
                CorrectiveAction = "Check network stability and firewall settings. Retry installation",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Network
            },
            [Enums.InstallerExitCode.PackageRejected] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.PackageRejected,
                Name = "PackageRejected",
                Description = "Package is rejected",
                CorrectiveAction = "Download a fresh copy and try again",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Package
            },
            [Enums.InstallerExitCode.PackageBlocked] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.PackageBlocked,
                Name = "PackageBlocked",
                Description = "Package is blocked",
                CorrectiveAction = "Check antivirus/security software settings. Temporarily disable and retry",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Package
            },
            [Enums.InstallerExitCode.OSNotSupported] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.OSNotSupported,
                Name = "OSNotSupported",
                Description = "OS is not supported",
                CorrectiveAction = "Upgrade to a supported operating system version",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.System
            },
            [Enums.InstallerExitCode.UserCanceled] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.UserCanceled,
                Name = "UserCanceled",
                Description = "User canceled",
                CorrectiveAction = "Restart installation if you wish to proceed",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.UserAction
            },
            [Enums.InstallerExitCode.UserCanceledOperation] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.UserCanceledOperation,
                Name = "UserCanceledOperation",
                Description = "User canceled operation",
                CorrectiveAction = "Restart installation if you wish to proceed",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.UserAction
            },
            [Enums.InstallerExitCode.UserExited] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.UserExited,
                Name = "UserExited",
                Description = "User exited",
                CorrectiveAction = "Restart installation if you wish to proceed",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.UserAction
            },
            [Enums.InstallerExitCode.AlreadyInstalled] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.AlreadyInstalled,
                Name = "AlreadyInstalled",
                Description = "Already installed",
                CorrectiveAction = "No action",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.System
            },
            [Enums.InstallerExitCode.RebootInitialized] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.RebootInitialized,
                Name = "RebootInitialized",
                Description = "Reboot initialized",
                CorrectiveAction = "Complete the system restart and retry installation",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Reboot
            },
            [Enums.InstallerExitCode.RebootRequired] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.RebootRequired,
                Name = "RebootRequired",
                Description = "Reboot is required",
                CorrectiveAction = "Restart your computer and run the installer again",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Reboot
            },
            [Enums.InstallerExitCode.InstallationAlreadyRunning] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.InstallationAlreadyRunning,
                Name = "InstallationAlreadyRunning",
                Description = "Installation/Uninstallation is already running",
                CorrectiveAction = "Wait for current operation to complete or restart computer, then try again",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.ConcurrentOperation
            },
            [Enums.InstallerExitCode.MissingParameters] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.MissingParameters,
                Name = "MissingParameters",
                Description = "Missing required parameter/s",
                CorrectiveAction = "Ensure all required installation parameters are provided",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Configuration
            },
            [Enums.InstallerExitCode.ConflictingDrivers] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.ConflictingDrivers,
                Name = "ConflictingDrivers",
                Description = "Conflicting driver/s installed",
                CorrectiveAction = "Remove conflicting drivers and restart system before reinstalling",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Driver
            },
            [Enums.InstallerExitCode.FailedToRemoveDrivers] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.FailedToRemoveDrivers,
                Name = "FailedToRemoveDrivers",
                Description = "Failed to remove drivers (during package update/uninstall)",
                CorrectiveAction = "Manually uninstall conflicting drivers and then try again",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Driver
            },
            [Enums.InstallerExitCode.InstallDirectoryNotExist] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.InstallDirectoryNotExist,
                Name = "InstallDirectoryNotExist",
                Description = "Install directory does not exist",
                CorrectiveAction = "Manually create the INSTALLDIR directory or pass an existing directory",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Configuration
            },
            [Enums.InstallerExitCode.CacheDirectoryNotExist] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.CacheDirectoryNotExist,
                Name = "CacheDirectoryNotExist",
                Description = "Cache directory does not exist",
                CorrectiveAction = "Manually create the CACHEDIR directory or pass an existing directory",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Configuration
            },
            [Enums.InstallerExitCode.RegistryPathNotExist] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.RegistryPathNotExist,
                Name = "RegistryPathNotExist",
                Description = "Registry path does not exist",
                CorrectiveAction = "Manually create the REGISTRY or pass an existing registry path",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Configuration
            },
            [Enums.InstallerExitCode.BlockedByDownloadPolicy] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.BlockedByDownloadPolicy,
                Name = "BlockedByDownloadPolicy",
                Description = "Requested installer file name did not match the expected pattern, or this product/brand has no configured download origin",
                CorrectiveAction = "Update the app to a version that requests a recognized installer file name, or contact support",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Security
            },
            [Enums.InstallerExitCode.BlockedByUntrustedSignature] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.BlockedByUntrustedSignature,
                Name = "BlockedByUntrustedSignature",
                Description = "Downloaded installer is not signed by an expected publisher",
                CorrectiveAction = "Reinstall the app from vendor-site.example; if this persists, contact support, as it may indicate a compromised network path or download source",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Security
            },
            [Enums.InstallerExitCode.MissingAppName] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.MissingAppName,
                Name = "MissingAppName",
                Description = "Missing required parameter: APPNAME",
                CorrectiveAction = "Ensure all required installation parameters are provided",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Configuration
            },
            [Enums.InstallerExitCode.MissingInstallDir] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.MissingInstallDir,
                Name = "MissingInstallDir",
                Description = "Missing required parameter: INSTALLDIR",
                CorrectiveAction = "Ensure all required installation parameters are provided",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Configuration
            },
            [Enums.InstallerExitCode.MissingCacheDir] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.MissingCacheDir,
                Name = "MissingCacheDir",
                Description = "Missing required parameter: CACHEDIR",
                CorrectiveAction = "Ensure all required installation parameters are provided",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Configuration
            },
            [Enums.InstallerExitCode.MissingRegistryKey] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.MissingRegistryKey,
                Name = "MissingRegistryKey",
                Description = "Missing required parameter: REGISTRYKEY",
                CorrectiveAction = "Ensure all required installation parameters are provided",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Configuration
            },
            [Enums.InstallerExitCode.InstallationTimeout] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.InstallationTimeout,
                Name = "InstallationTimeout",
                Description = "Installation operation timed out",
                CorrectiveAction = "Ensure system is not under heavy load and retry installation",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Timeout
            },
            [Enums.InstallerExitCode.InstallationException] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.InstallationException,
                Name = "InstallationException",
                Description = "Installation operation failed with exception",
                CorrectiveAction = "Check system requirements and installer integrity. Contact support if issue persists",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Failure
            },
            [Enums.InstallerExitCode.NoUninstallerFound] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.NoUninstallerFound,
                Name = "NoUninstallerFound",
                Description = "No uninstaller found for the specified entitlement",
                CorrectiveAction = "Verify entitlement name or manually uninstall the application",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Configuration
            },
            [Enums.InstallerExitCode.UninstallerFileNotFound] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.UninstallerFileNotFound,
                Name = "UninstallerFileNotFound",
                Description = "Uninstaller file not found at specified path",
                CorrectiveAction = "Check if application is properly installed or manually remove from control panel",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Configuration
            },
            [Enums.InstallerExitCode.FailedDependencyInstallation] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.FailedDependencyInstallation,
                Name = "FailedDependencyInstallation",
                Description = "A required dependency could not be installed",
                CorrectiveAction = "Contact support with error details",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Configuration
            },
            [Enums.InstallerExitCode.UninstallationTimeout] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.UninstallationTimeout,
                Name = "UninstallationTimeout",
                Description = "Uninstallation operation timed out",
                CorrectiveAction = "Ensure system is not under heavy load and retry uninstallation",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Timeout
            },
            [Enums.InstallerExitCode.UninstallationException] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.UninstallationException,
                Name = "UninstallationException",
                Description = "Uninstallation operation failed with exception",
                CorrectiveAction = "Check if application is running and close it before uninstalling. Contact support if issue persists",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Failure
            },
            [Enums.InstallerExitCode.MutexAlreadyAcquired] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.MutexAlreadyAcquired,
                Name = "MutexAlreadyAcquired",
                Description = "Another orchestrator instance is already running",
                CorrectiveAction = "Wait for current operation to complete or restart the application",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.ConcurrentOperation
            },
            [Enums.InstallerExitCode.StartupFailed] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.StartupFailed,
                Name = "StartupFailed",
                Description = "Orchestrator startup failed due to initialization errors",
                CorrectiveAction = "Check system requirements and application permissions. Restart application or contact support",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.System
            },
            [Enums.InstallerExitCode.OperationCancelled] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.OperationCancelled,
                Name = "OperationCancelled",
                Description = "Operation was cancelled by user request",
                CorrectiveAction = "No action required - operation was intentionally cancelled",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.UserAction
            },
            [Enums.InstallerExitCode.OperationError] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.OperationError,
                Name = "OperationError",
                Description = "General operation error occurred",
                CorrectiveAction = "Review error details and retry operation. Contact support if problem persists",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Failure
            },
            [Enums.InstallerExitCode.InvalidOperationState] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.InvalidOperationState,
                Name = "InvalidOperationState",
                Description = "Operation failed due to invalid system state",
                CorrectiveAction = "Check system state and prerequisites before retrying operation",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.System
            },
            [Enums.InstallerExitCode.OrchestratorCrash] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.OrchestratorCrash,
                Name = "OrchestratorCrash",
                Description = "Orchestrator process crashed during installation",
                CorrectiveAction = "The installation can be retried",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.System
            },

            // ANTIVIRUS AND SECURITY SOFTWARE ERROR CODES
            [Enums.InstallerExitCode.BlockedByAntivirus] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.BlockedByAntivirus,
                Name = "BlockedByAntivirus",
                Description = "Operation blocked by antivirus or security software",
                CorrectiveAction = "Add CyviNor to your antivirus exclusions or temporarily disable real-time protection and retry",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Security
            },
            [Enums.InstallerExitCode.AccessDenied] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.AccessDenied,
                Name = "AccessDenied",
                Description = "Access denied by security software or insufficient permissions",
                CorrectiveAction = "Run as administrator or check security software settings. Add CyviNor to allowed programs list",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Security
            },
            [Enums.InstallerExitCode.FileQuarantined] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.FileQuarantined,
                Name = "FileQuarantined",
                Description = "File quarantined by antivirus software",
                CorrectiveAction = "Restore file from quarantine, add CyviNor to antivirus exclusions, and retry installation",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Security
            },
            // WINDOWS FILE SYSTEM ERROR CODES
            [Enums.InstallerExitCode.WindowsAccessDenied] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.WindowsAccessDenied,
                Name = "WindowsAccessDenied",
                Description = "Access denied - likely blocked by antivirus or security software",
                CorrectiveAction = "Add CyviNor to your antivirus/Windows Defender exclusions and retry installation",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Security
            },
            [Enums.InstallerExitCode.ErrorFileNotFound] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.ErrorFileNotFound,
                Name = "ErrorFileNotFound",
                Description = "Installer file not found or was deleted",
                CorrectiveAction = "The installer may have been deleted by antivirus software. Add CyviNor to exclusions and download again",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Security
            },
            [Enums.InstallerExitCode.ErrorElevationRequired] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.ErrorElevationRequired,
                Name = "ErrorElevationRequired",
                Description = "Administrator privileges required for installation",
                CorrectiveAction = "Right-click the application and select 'Run as Administrator', then try installation again",
                IsRetryable = true,
                Category = Enums.ExitCodeCategory.Security
            },
            // DRIVER ERROR CODES
            [Enums.InstallerExitCode.ErrorInstallFailure] = new ExitCodeInfo
            {
                Code = Enums.InstallerExitCode.ErrorInstallFailure,
                Name = "ErrorInstallFailure",
                Description = "Threat Protection agent installation failed (error 0x80070643)",
                CorrectiveAction = "Contact support and provide this error code",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Failure
            }
        };

        /// <summary>
        /// Converts an integer value to InstallerExitCode enum
        /// </summary>
        /// <param name="code">The integer value to convert</param>
        /// <returns>InstallerExitCode enum value, or Unknown if not defined</returns>
        public static Enums.InstallerExitCode ToExitCode(int code)
        {
            // Enum.IsDefined accepts only a value equal to one of the named members, so any
            // integer the enum does not name counts as undefined. If the enum carries a flags
            // attribute, a combination of named bits is still rejected unless it is itself a named
            // member. A defined value is cast straight through, even if the dictionary holds no
            // entry for it, and GetExitCodeInfo later handles that case with its generated
            // fallback.
            if (Enum.IsDefined(typeof(Enums.InstallerExitCode), code))
                return (Enums.InstallerExitCode)code;

            // Any undefined integer is collapsed into the single Unknown member, so the original
            // number is lost at this point. GetExitCodeInfo then returns the explicit Unknown
            // table entry, not the hex-named fallback. A caller that needs the raw value in
            // diagnostics has to keep the integer alongside the result of this method.
            return Enums.InstallerExitCode.Unknown;
        }

        /// <summary>
        /// Gets detailed information about an exit code
        /// </summary>
        /// <param name="exitCode">The exit code</param>
        /// <returns>ExitCodeInfo with details, or a generic unknown entry if not found</returns>
        public static ExitCodeInfo GetExitCodeInfo(Enums.InstallerExitCode exitCode)
        {
            // A mapped code returns its stored table entry, so repeated calls for the same code
            // give the same entry. Only an enum value with no table entry reaches the code below.
            // That happens when a member is added to the enum but not to the dictionary, or when
            // an integer is cast to the enum directly without going through ToExitCode.
            if (_exitCodes.TryGetValue(exitCode, out var info))
                return info;
            
            // Return unknown info for unmapped codes
            return new ExitCodeInfo
            {
                Code = exitCode,
                Name = $"UnknownError_{(int)exitCode:X8}",
                Description = $"Unknown error (0x{(int)exitCode:X8})",
                CorrectiveAction = "Contact support with error code for assistance",
                IsRetryable = false,
                Category = Enums.ExitCodeCategory.Unknown
            };
        }

        /// <summary>
        /// Checks if an exit code represents a retryable error
        /// </summary>
        /// <param name="exitCode">The exit code to check</param>
        /// <returns>True if the operation can be retried</returns>
        public static bool IsRetryable(Enums.InstallerExitCode exitCode)
        {
            // Retry answers come only from the table flag. For example, NetworkDisconnected and
            // InstallationTimeout return true, while NotEnoughSpace, RebootRequired and
            // PackageBlocked return false. Any unmapped code also returns false, because the
            // generated fallback sets IsRetryable to false. Success, Uninstalled and
            // AlreadyInstalled return false as well, so a true result here always means a failed
            // operation that may be tried again.
            return GetExitCodeInfo(exitCode).IsRetryable;
        }

        /// <summary>
        /// Checks if an exit code indicates success
        /// </summary>
        /// <param name="exitCode">The exit code to check</param>
        /// <returns>True if the operation was successful</returns>
        public static bool IsSuccess(Enums.InstallerExitCode exitCode)
        {
            // Success depends on the category and not on the enum value, so an entry counts only
            // if its Category is set to Success in the table.
            var info = GetExitCodeInfo(exitCode);
            // Only the Success and Uninstalled entries carry the Success category, so just those
            // two return true. AlreadyInstalled sits in System and OperationCancelled sits in
            // UserAction, so both return false even though their corrective action says no action
            // is needed. Unknown and every unmapped code also return false.
            return info.Category == Enums.ExitCodeCategory.Success;
        }

        /// <summary>
        /// Checks if an exit code requires a system reboot
        /// </summary>
        /// <param name="exitCode">The exit code to check</param>
        /// <returns>True if reboot is required</returns>
        public static bool RequiresReboot(Enums.InstallerExitCode exitCode)
        {
            // The reboot check also depends only on the category. The retry flag plays no part, so
            // a code can need a reboot while IsRetryable reports false for it.
            var info = GetExitCodeInfo(exitCode);
            // Only RebootInitialized and RebootRequired carry the Reboot category, so just those
            // two return true. Both are marked not retryable, so a caller that checks only
            // IsRetryable would never act on a pending reboot and needs to test this check
            // separately.
            return info.Category == Enums.ExitCodeCategory.Reboot;
        }
    }
}
