using MELVINIX.Common.Enums;
using MELVINIX.Common.Installation;
using System;

namespace MELVINIX.Orchestrator.Core.Models
{
    /// <summary>
    /// Represents the installation status of a product
    /// </summary>
    public class InstallationStatus
    {
        /// <summary>
        /// Whether the product is currently installed
        /// </summary>
        public bool IsInstalled { get; set; }
        
        /// <summary>
        /// The installed version (if installed)
        /// </summary>
        public string? Version { get; set; }

        /// <summary>
        /// Comprehensive status information
        /// </summary>
        public InstallationStatusType? Status { get; set; } = InstallationStatusType.NotInstalled;

        /// <summary>
        /// When the status was last determined
        /// </summary>
        public DateTime StatusTimestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Last exit code from installer/uninstaller
        /// </summary>
        public InstallerExitCode ExitCode { get; set; } = InstallerExitCode.Success;

        /// <summary>
        /// Detailed error information for troubleshooting
        /// </summary>
        public string ErrorDetails { get; set; } = string.Empty;

        /// <summary>
        /// Installation path (if installed)
        /// </summary>
        public string? InstallationPath { get; set; }

        /// <summary>
        /// Error message if status check failed
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Product display name
        /// </summary>
        public string? DisplayName { get; set; }

        /// <summary>
        /// Whether the installation error is retryable (based on exit code)
        /// </summary>
        public bool IsRetryable => InstallerExitCodes.IsRetryable(ExitCode);

        /// <summary>
        /// Whether the installation requires a system reboot
        /// </summary>
        public bool RequiresReboot => InstallerExitCodes.RequiresReboot(ExitCode);

        /// <summary>
        /// Whether the last operation failed permanently (non-retryable)
        /// </summary>
        public bool IsPermanentFailure => Status is InstallationStatusType.Failed && !IsRetryable;

        /// <summary>
        /// Gets the last requested action (Install/Update/Uninstall) from the managed registry marker.
        /// Only meaningful when Status is failure-related; undefined otherwise.
        /// </summary>
        public RequestAction? LastRequestAction { get; set; }

        /// <summary>
        /// The download URL of the pending update, if an update was attempted.
        /// Stored in the managed registry for UI retry guidance.
        /// </summary>
        public string? UpdateDownloadUrl { get; set; }

        /// <summary>
        /// The version extracted from the pending update URL (normalized).
        /// Stored in the managed registry so the UI can display what will be installed on retry.
        /// </summary>
        public string? PendingUpdateVersion { get; set; }

        /// <summary>
        /// Whether the pending update is available (managed registry UpdateVersion differs from installed version).
        /// </summary>
        public bool IsPendingUpdate { get; set; }

        /// <summary>
        /// Update version captured when a failure is detected, if associated with the current failure.
        /// </summary>
        public string? AssociatedPendingUpdateVersion { get; set; }

        #region Factory Methods

        /// <summary>
        /// Creates an installation status indicating the product is installed
        /// </summary>
        /// <param name="version">Version of the installed product</param>
        /// <param name="installationPath">Installation directory path</param>
        /// <returns>An InstallationStatus instance indicating successful installation</returns>
        public static InstallationStatus CreateInstalled(string? version = null, string? installationPath = null)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ArgumentException("Version is required for installed status", nameof(version));
            }
            if (string.IsNullOrWhiteSpace(installationPath))
            {
                throw new ArgumentException("Installation path is required for installed status", nameof(installationPath));
            }
            return new InstallationStatus
            {
                IsInstalled = true,
                Status = InstallationStatusType.Installed,
                Version = version,
                InstallationPath = installationPath
            };
        }

        /// <summary>
        /// Creates an installation status indicating the product is not installed
        /// </summary>
        /// <param name="errorMessage">Optional error message if check failed</param>
        /// <returns>An InstallationStatus instance indicating the product is not installed</returns>
        public static InstallationStatus CreateNotInstalled(string? errorMessage = null)
        {
            return new InstallationStatus
            {
                IsInstalled = false,
                Status = InstallationStatusType.NotInstalled,
                ErrorMessage = errorMessage
            };
        }

        #endregion

        /// <summary>
        /// Extracts detailed error information from the current exit code.
        /// </summary>
        /// <returns>Detailed error information including description, recommendation, and retry guidance</returns>
        public ExitCodeInfo GetErrorInfo()
        {
            return InstallerExitCodes.GetExitCodeInfo(ExitCode);
        }
    }
}
