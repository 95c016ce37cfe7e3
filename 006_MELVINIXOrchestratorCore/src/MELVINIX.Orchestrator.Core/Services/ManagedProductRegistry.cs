using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Orchestrator.Core.Models;

namespace MELVINIX.Orchestrator.Core.Services;

/// <summary>
/// Reads and writes the installation status of a managed product under its registry key
/// (e.g. Computer\HKEY_CURRENT_USER\Software\{Company}\{App}\ManagedProducts\{Entitlement}).
/// </summary>
public class ManagedProductRegistry
{
    private const string StatusValue = "Status";
    private const string ExitCodeValue = "ExitCode";
    private const string ErrorDetailsValue = "ErrorDetails";
    private const string StatusTimestampValue = "StatusTimestamp";
    private const string VersionValue = "Version";
    private const string InstallationPathValue = "InstallationPath";
    private const string LastRequestActionValue = "LastRequestAction";
    private const string IsPendingUpdateValue = "IsPendingUpdate";
    private const string UpdateDownloadUrlValue = "UpdateDownloadUrl";
    private const string PendingUpdateVersionValue = "PendingUpdateVersion";
    private const string AssociatedPendingUpdateVersionValue = "AssociatedPendingUpdateVersion";
    private const string ForceUpdateCheckValue = "ForceUpdateCheck";

    private static readonly string[] UpdateMetadataValues =
    [
        IsPendingUpdateValue,
        UpdateDownloadUrlValue,
        PendingUpdateVersionValue,
        AssociatedPendingUpdateVersionValue
    ];

    private static readonly string[] StatusValues =
    [
        StatusValue,
        ExitCodeValue,
        ErrorDetailsValue,
        LastRequestActionValue
    ];

    private readonly ILogger _logger;

    public ManagedProductRegistry(ILoggerProvider loggerProvider)
    {
        _logger = (loggerProvider ?? throw new ArgumentNullException(nameof(loggerProvider)))
            .CreateLogger(nameof(ManagedProductRegistry));
    }

    /// <summary>
    /// Reads the installation status stored under the registry path; NotInstalled when nothing is stored.
    /// </summary>
    public Task<InstallationStatus> GetInstallationStatusAsync(string registryPath)
    {
        return Task.Run(() =>
        {
            var (hive, keyPath) = RegistryHelper.ParseRegistryPath(registryPath);
            using var key = hive.OpenSubKey(keyPath, false);
            if (key == null)
            {
                _logger.LogDebug("No managed product status stored at {RegistryPath}", registryPath);
                return InstallationStatus.CreateNotInstalled();
            }

            var status = new InstallationStatus
            {
                Version = key.GetValue(VersionValue) as string,
                InstallationPath = key.GetValue(InstallationPathValue) as string,
                ErrorDetails = key.GetValue(ErrorDetailsValue) as string ?? string.Empty,
                UpdateDownloadUrl = key.GetValue(UpdateDownloadUrlValue) as string,
                PendingUpdateVersion = key.GetValue(PendingUpdateVersionValue) as string,
                AssociatedPendingUpdateVersion = key.GetValue(AssociatedPendingUpdateVersionValue) as string,
                IsPendingUpdate = key.GetValue(IsPendingUpdateValue) is int pending && pending == 1
            };

            status.Status = Enum.TryParse<InstallationStatusType>(key.GetValue(StatusValue) as string, true, out var statusType)
                ? statusType
                : InstallationStatusType.NotInstalled;
            status.IsInstalled = status.Status == InstallationStatusType.Installed;

            if (key.GetValue(ExitCodeValue) is int exitCode)
            {
                status.ExitCode = (InstallerExitCode)exitCode;
            }

            if (Enum.TryParse<RequestAction>(key.GetValue(LastRequestActionValue) as string, true, out var action))
            {
                status.LastRequestAction = action;
            }

            if (DateTime.TryParse(key.GetValue(StatusTimestampValue) as string, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var timestamp))
            {
                status.StatusTimestamp = timestamp;
            }

            return status;
        });
    }

    /// <summary>
    /// Writes the installation status under the registry path (a null Status leaves the stored status as it is).
    /// </summary>
    public Task SaveInstallationStatusAsync(string registryPath, InstallationStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        return Task.Run(() =>
        {
            var (hive, keyPath) = RegistryHelper.ParseRegistryPath(registryPath);
            using var key = hive.CreateSubKey(keyPath, true);

            if (status.Status.HasValue)
            {
                key.SetValue(StatusValue, status.Status.Value.ToString(), RegistryValueKind.String);
                key.SetValue(ExitCodeValue, (int)status.ExitCode, RegistryValueKind.DWord);
                key.SetValue(ErrorDetailsValue, status.ErrorDetails ?? string.Empty, RegistryValueKind.String);
            }

            if (status.LastRequestAction.HasValue)
            {
                key.SetValue(LastRequestActionValue, status.LastRequestAction.Value.ToString(), RegistryValueKind.String);
            }

            SetOrDelete(key, VersionValue, status.Version);
            SetOrDelete(key, InstallationPathValue, status.InstallationPath);
            SetOrDelete(key, UpdateDownloadUrlValue, status.UpdateDownloadUrl);
            SetOrDelete(key, PendingUpdateVersionValue, status.PendingUpdateVersion);
            SetOrDelete(key, AssociatedPendingUpdateVersionValue, status.AssociatedPendingUpdateVersion);
            key.SetValue(IsPendingUpdateValue, status.IsPendingUpdate ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue(StatusTimestampValue, status.StatusTimestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                RegistryValueKind.String);

            _logger.LogInformation("Saved managed product status {Status} (ExitCode: {ExitCode}) to {RegistryPath}",
                status.Status, status.ExitCode, registryPath);
        });
    }

    /// <summary>
    /// Removes the pending update values; with <paramref name="allMetadataFields"/> also the stored status,
    /// exit code, error details and last action.
    /// </summary>
    public Task ResetUpdateMetaDataAsync(string registryPath, bool allMetadataFields = false)
    {
        return Task.Run(() =>
        {
            var (hive, keyPath) = RegistryHelper.ParseRegistryPath(registryPath);
            using var key = hive.OpenSubKey(keyPath, true);
            if (key == null)
            {
                return;
            }

            var valueNames = allMetadataFields ? UpdateMetadataValues.Concat(StatusValues) : UpdateMetadataValues;
            foreach (var valueName in valueNames)
            {
                key.DeleteValue(valueName, false);
            }

            _logger.LogInformation("Reset {Scope} update metadata at {RegistryPath}",
                allMetadataFields ? "all" : "pending", registryPath);
        });
    }

    /// <summary>
    /// Sets (or clears) the ForceUpdateCheck flag that makes the next entitlement check look for a Threat Protection update.
    /// </summary>
    public bool TrySetThreatProtectionForceCheckFlag(string registryPath, bool enabled)
    {
        try
        {
            var (hive, keyPath) = RegistryHelper.ParseRegistryPath(registryPath);
            using var key = hive.CreateSubKey(keyPath, true);
            if (enabled)
            {
                key.SetValue(ForceUpdateCheckValue, 1, RegistryValueKind.DWord);
            }
            else
            {
                key.DeleteValue(ForceUpdateCheckValue, false);
            }

            _logger.LogInformation("ForceUpdateCheck flag set to {Enabled} at {RegistryPath}", enabled, registryPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set ForceUpdateCheck flag at {RegistryPath}", registryPath);
            return false;
        }
    }

    /// <summary>
    /// Stores the pending update values unless the stored status is a permanent failure, which is preserved.
    /// </summary>
    /// <returns>False when a permanent failure was preserved and nothing was saved.</returns>
    public async Task<bool> TrySavePendingUpdateAsync(string registryPath, InstallationStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        var existing = await GetInstallationStatusAsync(registryPath).ConfigureAwait(false);
        if (existing.IsPermanentFailure)
        {
            _logger.LogWarning("Pending update not saved at {RegistryPath}: permanent failure {Status} (ExitCode: {ExitCode}) is preserved",
                registryPath, existing.Status, existing.ExitCode);
            return false;
        }

        existing.IsPendingUpdate = status.IsPendingUpdate;
        existing.UpdateDownloadUrl = status.UpdateDownloadUrl;
        existing.PendingUpdateVersion = status.PendingUpdateVersion;
        existing.AssociatedPendingUpdateVersion = status.AssociatedPendingUpdateVersion;
        existing.StatusTimestamp = DateTime.UtcNow;
        if (status.Status.HasValue)
        {
            existing.Status = status.Status;
        }

        await SaveInstallationStatusAsync(registryPath, existing).ConfigureAwait(false);
        return true;
    }

    private static void SetOrDelete(RegistryKey key, string valueName, string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            key.DeleteValue(valueName, false);
        }
        else
        {
            key.SetValue(valueName, value, RegistryValueKind.String);
        }
    }
}
