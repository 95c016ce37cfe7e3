/*
 * Decides, for one product entitlement at a time, whether to update, install, retry, wait or stop.
 * It does this by reconciling what an installation checker reports about the machine with the
 * status record kept under the product's registry key. ProcessProductEntitlementAsync is the
 * public entry point: it resolves the entitlement name, reads both sources, resets reboot-required
 * failures that a restart has since resolved, and then takes either the installed path or a switch
 * over the registry status. The installed path runs an optional forced update check and then a
 * version-gated update. Operations run through ProductOperationExecutor, records are read and
 * rewritten through ManagedProductRegistry, and outcomes are published through NotifyStatusChange.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MELVINIX.Common;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Common.Installation;
using MELVINIX.Common.Models;
using MELVINIX.Orchestrator.Core.Client;
using MELVINIX.Orchestrator.Core.Factories;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Product;
using MELVINIX.Orchestrator.Core.Installation;
using MELVINIX.Telemetry.Interfaces;

namespace MELVINIX.Orchestrator.Core.Services;

/// <summary>
/// Handles product status checking, registry management, and installation decisions
/// </summary>
public class ProductStatusHandler
{
    /// <summary>
    /// Name of a value under the product's registry key. When it holds 1, the installed path
    /// consumes it and applies any Threat Protection update info passed in.
    /// </summary>
    private const string ForceUpdateCheckRegistryValue = "ForceUpdateCheck";

    /// <summary>
    /// Install, update and process-stop requests all go through this executor.
    /// </summary>
    private readonly ProductOperationExecutor _operationExecutor;
    /// <summary>
    /// Used only to probe whether an orchestrator still answers for a record left in Installing.
    /// </summary>
    private readonly OrchestratorClient _orchestrator;
    private readonly InstallationCheckerFactory _installationCheckerFactory;
    private readonly IProductConfigurationProvider _productConfigurationProvider;
    /// <summary>
    /// Reads and saves the per-entitlement status record at the registry path built in
    /// ProcessProductEntitlementAsync.
    /// </summary>
    private readonly ManagedProductRegistry _managedProductRegistry;
    /// <summary>
    /// Receives every outcome this class publishes, always through NotifyStatusChange.
    /// </summary>
    private readonly IManagedProductStatusService _statusService;
    private readonly ILogger _logger;
    private readonly ITelemetryService _telemetryService;

    /// <summary>
    /// Every dependency is required, and a null one throws ArgumentNullException at construction.
    /// The logger is created from the provider with this class's name as its category.
    /// </summary>
    public ProductStatusHandler(
        ProductOperationExecutor operationExecutor,
        OrchestratorClient orchestrator,
        InstallationCheckerFactory installationCheckerFactory,
        IProductConfigurationProvider productConfigurationProvider,
        ManagedProductRegistry managedProductRegistry,
        IManagedProductStatusService statusService,
        ILoggerProvider loggerProvider,
        ITelemetryService telemetryService)
    {
        _operationExecutor         = operationExecutor ?? throw new ArgumentNullException(nameof(operationExecutor));
        _orchestrator              = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        _installationCheckerFactory = installationCheckerFactory ?? throw new ArgumentNullException(nameof(installationCheckerFactory));
        _productConfigurationProvider = productConfigurationProvider ?? throw new ArgumentNullException(nameof(productConfigurationProvider));
        _managedProductRegistry    = managedProductRegistry ?? throw new ArgumentNullException(nameof(managedProductRegistry));
        _statusService             = statusService ?? throw new ArgumentNullException(nameof(statusService));
        _logger                    = (loggerProvider ?? throw new ArgumentNullException(nameof(loggerProvider)))
                                     .CreateLogger(nameof(ProductStatusHandler));
        _telemetryService          = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
    }

    /// <summary>
    /// Returns false without notifying anyone when the entitlement cannot be resolved. Any
    /// exception after that point is caught, including a cancellation of the token. It is logged,
    /// recorded in telemetry, reported as an OperationError failure and turned into false. Of
    /// productContexts, only the entry for productAccess is consulted.
    /// </summary>
    public async Task<bool> ProcessProductEntitlementAsync(
        ProductAccess productAccess,
        IReadOnlyDictionary<ProductAccess, IProductContext>? productContexts = null,
        CancellationToken cancellationToken = default)
    {
        var entitlementName = ValidateEntitlementName(productAccess);
        if (entitlementName == null)
        {
            _logger.LogWarning(
                "Entitlement validation failed: No entitlement found for product access '{ProductAccess}'.",
                productAccess);
            return false;
        }

        // Key for this entitlement's status record: the managed-products root plus the entitlement
        // name. The same path is handed to every handler that reads or rewrites the record.
        var registryPath = Path.Combine(ApplicationHelper.CompleteManagedProductsRegistryPath, entitlementName);

        try
        {
            var installationChecker = _installationCheckerFactory.GetChecker(productAccess);
            // Machine-side view from the product-specific checker. Only its IsInstalled flag
            // chooses the branch below.
            var status = await installationChecker.GetInstallationStatusAsync(cancellationToken).ConfigureAwait(false);

            _logger.LogDebug($"Registry path {registryPath}");
            // The registry record is read first and then passed through
            // ClearStalePostRebootFailureAsync. This way a reboot-required failure that a restart
            // has already resolved is reset before any branch sees it.
            var installCheck = await _managedProductRegistry.GetInstallationStatusAsync(registryPath).ConfigureAwait(false);
            installCheck     = await ClearStalePostRebootFailureAsync(entitlementName, installCheck, registryPath).ConfigureAwait(false);

            ThreatProtectionUpdateInfo? tpUpdateInfo = null;
            //handle TP retrieval explicitly
            if (productContexts != null && productContexts.TryGetValue(productAccess, out var productContext))
            {
                // The as-cast yields null for contexts of any other type, so only a
                // ThreatProtectionUpdateInfo reaches the forced update check.
                tpUpdateInfo = productContext as ThreatProtectionUpdateInfo;
            }

            if (status.IsInstalled)
            {
                _logger.LogDebug($"Installed status: {installCheck?.Status}");
                // Argument order matters here: the registry record goes into the handler's status
                // parameter, and the checker result goes into its installCheck parameter.
                return await HandleAlreadyInstalledProductAsync(entitlementName, productAccess, installCheck, status, registryPath, tpUpdateInfo, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                _logger.LogInformation($"NotInstalled status: {installCheck?.Status}");
                // The registry still says Installed although the checker found nothing. The record
                // is corrected in memory only, with no save in this block, before it goes through
                // the status switch.
                if (installCheck?.Status == InstallationStatusType.Installed)
                {
                    _logger.LogInformation("Service is uninstalled and registry is installed.");

                    string serviceDisplayName = _productConfigurationProvider.GetServiceDisplayName(productAccess);

                    var (serviceName, isMarkedForDeletion) = TryGetServiceDeletionState(serviceDisplayName);

                    // A service marked for deletion needs a restart to disappear, so the record
                    // becomes PendingReboot. The switch then publishes a reboot-required outcome
                    // and returns true.
                    if (isMarkedForDeletion)
                    {
                        _logger.LogInformation($"Service Marked_For_Deletion so setting status to pending reboot.");
                        installCheck.Status = InstallationStatusType.PendingReboot;
                    }
                    else
                    {
                        // Otherwise the leftover service registry entries are removed under the
                        // key built from productAccess. The record becomes NotInstalled, which the
                        // switch turns into a fresh installation.
                        var locationPath   = $"{ApplicationHelper.CompleteManagedProductsRegistryPath}\\{productAccess}";
                        var opResult       = RegistryHelper.DeleteServiceRegistryFolder(locationPath, serviceName!);
                        _logger.LogInformation($"Delete service registy on load with result: {opResult}.");
                        installCheck.Status = InstallationStatusType.NotInstalled;
                    }

                    _logger.LogInformation($"Service is uninstalled and registry is installed status updated to: {installCheck.Status}");
                }

                // Every not-installed case ends in the status switch, whether or not the record
                // was corrected above.
                return await HandleInstallationStatusAsync(entitlementName, productAccess, installCheck, registryPath, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking installation status for {Entitlement}", entitlementName);
            _telemetryService.RecordException(ex);

            NotifyStatusChange(productAccess, entitlementName, false, InstallerExitCode.OperationError,
                $"Failed to check installation status: {ex.Message}");

            return false;
        }
    }

    /// <summary>
    /// Attempts to resolve the Windows service name and MARKED_FOR_DELETION state for a service given its display name.
    /// </summary>
    private (string? ServiceName, bool IsMarkedForDeletion) TryGetServiceDeletionState(string serviceDisplayName)
    {
        // A blank display name and a service that cannot be found both yield (null, false).
        // Callers therefore see them the same way as an existing service that is not marked for
        // deletion.
        if (string.IsNullOrWhiteSpace(serviceDisplayName))
            return (null, false);

        // Matches on display name case-insensitively and takes the first hit. The service name
        // used for the registry deletion check comes from that controller.
        var sc = ServiceController.GetServices().FirstOrDefault(s =>
            string.Equals(s.DisplayName, serviceDisplayName, StringComparison.OrdinalIgnoreCase));

        if (sc == null)
            return (null, false);

        // Only the matched controller is disposed, after its name has been read.
        using (sc)
        {
            var serviceName       = sc.ServiceName;
            var isMarkedForDelete = RegistryHelper.IsServiceMarkedForDeletion(serviceName);
            return (serviceName, isMarkedForDelete);
        }
    }

    /// <summary>
    /// Returns null for ProductAccess.None and logs an error. Any other value is looked up in the
    /// configuration provider, and its answer, null included, goes back to the caller, which treats
    /// null as failed validation.
    /// </summary>
    private string? ValidateEntitlementName(ProductAccess productAccess)
    {
        if (productAccess == ProductAccess.None)
        {
            _logger.LogError("Product access cannot be None");
            return null;
        }

        return _productConfigurationProvider.GetEntitlementName(productAccess);
    }

    /// <summary>
    /// Returns true when no update is pending or when the version gate skips the update. Returns
    /// false when the download URL is missing. Otherwise it returns the executor's update result.
    /// </summary>
    private async Task<bool> HandleAlreadyInstalledProductAsync(
        string entitlementName,
        ProductAccess productAccess,
        InstallationStatus? status,
        InstallationStatus installCheck,
        string registryPath,
        ThreatProtectionUpdateInfo? tpUpdateInfo,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("'{Entitlement}' is already installed. Checking for updates...", entitlementName);

        // Process TP-specific ForceUpdateCheck flag and update registry
        status = await ProcessThreatProtectionForceUpdateCheckAsync(entitlementName, installCheck, status, registryPath, tpUpdateInfo, cancellationToken).ConfigureAwait(false);

        // The flag is read from the record returned by the forced update check, so a pending
        // update written there is acted on in this same run.
        if (status.IsPendingUpdate)
        {
            _logger.LogInformation("Update available for {Entitlement}. Version: {Version}",
                entitlementName, status.PendingUpdateVersion);

            // Perform version verification before attempting update
            if (!string.IsNullOrWhiteSpace(status.AssociatedPendingUpdateVersion))
            {
                // Example: a running version of 2.3.0 against a required minimum of 2.4.0 fails
                // the check, and the update is skipped. A version of 2.4.0 or higher passes. The
                // comparison rules belong to VersionHelper.
                var currentVersion = ApplicationHelper.GetProductVersion().ToString();

                // Check if current MELVINIX version meets the minimum required version
                if (!VersionHelper.IsVersionGreaterOrEqual(currentVersion, status.AssociatedPendingUpdateVersion))
                {
                    _logger.LogWarning(
                        "Skipping {Entitlement} update: MELVINIX version too old. Current: {CurrentVersion}, Required minimum: {RequiredVersion}",
                        entitlementName, currentVersion, status.AssociatedPendingUpdateVersion);

                    _telemetryService.AddBreadcrumbs(
                        $"{entitlementName} update skipped: MELVINIX version {currentVersion} < required {status.AssociatedPendingUpdateVersion}");

                    // Return true - update is pending but skipped due to version requirements (not a failure)
                    return true;
                }

                _logger.LogInformation("Version verification passed for {Entitlement}. Current MELVINIX version: {Version}",
                    entitlementName, currentVersion);
            }
            else
            {
                _logger.LogInformation("No version verification required for {Entitlement}", entitlementName);
            }

            // Check if update URL is available
            if (string.IsNullOrWhiteSpace(status.UpdateDownloadUrl))
            {
                // A pending update without a URL is reported as MissingParameters and fails the
                // run. The version gate above, by contrast, only skips.
                _logger.LogWarning("Update is pending for {Entitlement} but UpdateDownloadUrl is empty. Skipping update.",
                    entitlementName);

                _telemetryService.AddBreadcrumbs($"{entitlementName} has pending update but no download URL");

                NotifyStatusChange(productAccess, entitlementName, false, InstallerExitCode.MissingParameters,
                    "Update URL is required for updating the product");

                return false;
            }

            _logger.LogInformation("Initiating update for {Entitlement} from {Url}",
                entitlementName, status.UpdateDownloadUrl);

            // The executor's result is returned as is. A false result is only logged here and is
            // not sent through NotifyStatusChange.
            var updateResult = await _operationExecutor.UpdateProductAsync(productAccess, status.UpdateDownloadUrl, cancellationToken).ConfigureAwait(false);

            // Log result
            if (updateResult)
            {
                _logger.LogInformation("{Entitlement} updated successfully to version {Version}",
                    entitlementName, status.PendingUpdateVersion);

                _telemetryService.AddBreadcrumbs($"{entitlementName} updated to {status.PendingUpdateVersion}");
            }
            else
            {
                _logger.LogWarning("{Entitlement} update failed. Version {Version} was not installed.",
                    entitlementName, status.PendingUpdateVersion);
            }

            return updateResult;
        }

        _logger.LogInformation("'{Entitlement}' is up to date. No updates available.", entitlementName);
        return true;
    }

    /// <summary>
    /// Installed and PendingReboot return true without starting any operation. Failed and Cancelled
    /// either retry or halt. Installing inspects the earlier orchestrator. NotInstalled and any
    /// unlisted value both start an installation.
    /// </summary>
    private async Task<bool> HandleInstallationStatusAsync(
        string entitlementName, 
        ProductAccess productAccess, 
        InstallationStatus status, 
        string registryPath, 
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Installation status for {Entitlement}: {Status}", entitlementName, status.Status);

        switch (status.Status)
        {
            case InstallationStatusType.Installed:
                return HandleSuccessStatus(entitlementName);

            case InstallationStatusType.Failed:
            case InstallationStatusType.Cancelled:
                return await HandleFailedOrCancelledStatusAsync(entitlementName, productAccess, status, cancellationToken).ConfigureAwait(false);

            case InstallationStatusType.Installing:
                return await HandleInProgressStatusAsync(entitlementName, productAccess, status, registryPath, cancellationToken).ConfigureAwait(false);

            case InstallationStatusType.PendingReboot:
                return HandlePendingRebootStatus(entitlementName, productAccess);

            case InstallationStatusType.NotInstalled:
                return await HandleNotInstalledStatusAsync(entitlementName, productAccess, cancellationToken).ConfigureAwait(false);

            default:
                // For unknown status, try to install
                return await HandleNotInstalledStatusAsync(entitlementName, productAccess, cancellationToken).ConfigureAwait(false);
        }
    }

    private bool HandleSuccessStatus(string entitlementName)
    {
        _logger.LogInformation("{Entitlement} is already successfully installed", entitlementName);
        return true;
    }

    /// <summary>
    /// When the stored error is not retryable, processing halts. The stored exit code, details,
    /// last action and pending version are passed unchanged to the status service. A retryable
    /// failure is retried as an update only when the last action was Update and a download URL is
    /// stored. Otherwise, including a missing URL or a null action, it is retried as a fresh
    /// install.
    /// </summary>
    private async Task<bool> HandleFailedOrCancelledStatusAsync(string entitlementName, ProductAccess productAccess, InstallationStatus status, CancellationToken cancellationToken)
    {
        // Check if the failure is retryable
        if (!status.IsRetryable)
        {
            _logger.LogError("'{Entitlement}' previously failed with a non-retryable error ({LastExitCode}). Manual intervention is required. Halting installation.",
                entitlementName, status.ExitCode);

            _telemetryService.AddBreadcrumbs($"{entitlementName} has non-retryable error {status.ExitCode}, halting installation");

            NotifyStatusChange(productAccess, entitlementName, false, status.ExitCode, status.ErrorDetails, status.LastRequestAction, status.PendingUpdateVersion);
            return false; // Stop Processing
        }

        // Retry logic - preserve the original action type when possible
        if (status.LastRequestAction == RequestAction.Update)
        {
            if (!string.IsNullOrWhiteSpace(status.UpdateDownloadUrl))
            {
                _logger.LogInformation("{Entitlement} has failed Update status, retrying update from {Url}",
                    entitlementName, status.UpdateDownloadUrl);

                _telemetryService.AddBreadcrumbs($"{entitlementName} retrying failed Update operation");

                return await _operationExecutor.UpdateProductAsync(productAccess, status.UpdateDownloadUrl, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                _logger.LogWarning("{Entitlement} has failed Update status but UpdateDownloadUrl is missing, falling back to Install", entitlementName);
                _telemetryService.AddBreadcrumbs($"{entitlementName} Update URL missing, falling back to Install");
            }
        }

        // Default: retry as Install
        _logger.LogInformation("{Entitlement} has {Status} status, proceeding with fresh installation",
            entitlementName, status.Status.ToString());

        // A null LastRequestAction shows as "Unknown" in the breadcrumb.
        _telemetryService.AddBreadcrumbs($"{entitlementName} retrying as Install (original action: {status.LastRequestAction?.ToString() ?? "Unknown"})");

        return await _operationExecutor.InstallProductAsync(productAccess, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Older than 45 minutes: the process is killed, the record is marked Failed with
    /// InstallationTimeout, and the failure is reported. Younger, with a reachable orchestrator:
    /// the run is treated as still going and true is returned. Younger, with no answer: the process
    /// is killed, the record is marked Failed with OrchestratorCrash, and the failure is reported.
    /// </summary>
    private async Task<bool> HandleInProgressStatusAsync(
        string entitlementName, 
        ProductAccess productAccess, 
        InstallationStatus status,
        string registryPath,
        CancellationToken cancellationToken)
    {
        // Example: a timestamp 50 minutes old gives 50 > 45, so the record is stale, and its
        // message reads "timed out after 50.0 minutes". A timestamp 30 minutes old falls through
        // to the connection check. The subtraction treats StatusTimestamp as UTC, which is how
        // this class writes it.
        var timeSinceUpdate = DateTime.UtcNow - status.StatusTimestamp;
        // Check for stale installation (over 45 mins for all installations)
        if (timeSinceUpdate > TimeSpan.FromMinutes(45))
        {
            _logger.LogWarning("Stale 'InProgress' status for '{Entitlement}' found. Killing orchestrator and marking as timed out.", entitlementName);
            
            // Kill any stale orchestrator process first
            await KillStaleOrchestratorAsync(entitlementName).ConfigureAwait(false);
            
            // Update registry to timed out state
            var timedOutStatus = new InstallationStatus
            {
                Status = InstallationStatusType.Failed,
                ExitCode = InstallerExitCode.InstallationTimeout,
                ErrorDetails = $"Installation timed out after {timeSinceUpdate.TotalMinutes:F1} minutes from a previous session.",
                StatusTimestamp = DateTime.UtcNow
            };
            // The kill runs first, and its failures are swallowed. The Failed record is therefore
            // saved and reported even when the process could not be stopped.
            await _managedProductRegistry.SaveInstallationStatusAsync(registryPath, timedOutStatus).ConfigureAwait(false);
            
            NotifyStatusChange(productAccess, entitlementName, false, InstallerExitCode.InstallationTimeout, timedOutStatus.ErrorDetails);
            return false;
        }

        // Case B: Installation appears to be in progress
        // Thus my best bet is to continue monitoring - try to connect if orchestrator is running
        if (await _orchestrator.TryConnectAsync(cancellationToken).ConfigureAwait(false))
        {
            // A successful connection means the earlier run is alive, so no new install is sent
            // and the record stays Installing.
            _logger.LogInformation("Orchestrator for '{Entitlement}' is already running.", entitlementName);
            // Don't send duplicate install
            return true;
        }

        // Case C: The orchestrator process is not running but registry says "InProgress". It has crashed.
        _logger.LogError("Orchestrator for '{Entitlement}' is not connectable. Killing process and marking as crashed.", entitlementName);
        
        // Kill any stale orchestrator process
        await KillStaleOrchestratorAsync(entitlementName).ConfigureAwait(false);
        
        // Update registry to crashed state
        var crashedStatus = new InstallationStatus
        {
            Status = InstallationStatusType.Failed,
            ExitCode = InstallerExitCode.OrchestratorCrash,
            ErrorDetails = "Orchestrator process appears to have crashed during a previous session.",
            StatusTimestamp = DateTime.UtcNow
        };
        // Same order as the timeout path: kill attempt, save the OrchestratorCrash failure, report
        // it. On the next run the Failed record goes through HandleFailedOrCancelledStatusAsync.
        await _managedProductRegistry.SaveInstallationStatusAsync(registryPath, crashedStatus).ConfigureAwait(false);
        
        NotifyStatusChange(productAccess, entitlementName, false, InstallerExitCode.OrchestratorCrash, crashedStatus.ErrorDetails);
        return false;
    }

    /// <summary>
    /// The only caller of NotifyStatusChange with success set to true. Combined with
    /// RebootRequired, this publishes PendingReboot rather than Installed.
    /// </summary>
    private bool HandlePendingRebootStatus(string entitlementName, ProductAccess productAccess)
    {
        _logger.LogInformation("{Entitlement} installation completed but requires system reboot", entitlementName);
        NotifyStatusChange(productAccess, entitlementName, true, InstallerExitCode.RebootRequired);
        return true;
    }

    /// <summary>
    /// Also the fallback for unrecognised statuses. The executor's result becomes the handler's
    /// result.
    /// </summary>
    private async Task<bool> HandleNotInstalledStatusAsync(string entitlementName, ProductAccess productAccess, CancellationToken cancellationToken)
    {
        _logger.LogInformation("{Entitlement} is not installed, proceeding with installation", entitlementName);
        return await _operationExecutor.InstallProductAsync(productAccess, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the executor to stop the entitlement's process, with a 10-second token. Any exception
    /// from that call is logged as a warning and swallowed, so callers always go on to save and
    /// report the failure.
    /// </summary>
    private async Task KillStaleOrchestratorAsync(string entitlementName)
    {
        try
        {
            using var killCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _operationExecutor.StopEntitlementProcessAsync(new StopEntitlementRequest
            {
                EntitlementName = entitlementName,
                RegistryPath = string.Empty // Not needed for this operation
            }, killCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to kill stale orchestrator for {Entitlement}", entitlementName);
        }
    }

    /// <summary>
    /// Success gives Installed, success with RebootRequired gives PendingReboot, and failure gives
    /// Failed whatever the exit code. Example: (false, RebootRequired) still publishes Failed. The
    /// optional message, action and version pass through unchanged.
    /// </summary>
    private void NotifyStatusChange(ProductAccess productAccess, string entitlementName, bool success, 
        InstallerExitCode exitCode, string? errorMessage = null, RequestAction? action = null, string? version = null)
    {
        var status = success ? InstallationStatusType.Installed : InstallationStatusType.Failed;
        if (success && exitCode == InstallerExitCode.RebootRequired)
        {
            status = InstallationStatusType.PendingReboot;
        }

        _statusService.UpdateProductStatus(productAccess, status, exitCode, errorMessage, action, version);
    }

    /// <summary>
    /// Clears transient reboot-required failures when the system has been restarted since the failure was recorded,
    /// so they can be retried on the next run.
    /// </summary>
    private async Task<InstallationStatus> ClearStalePostRebootFailureAsync(
        string entitlementName,
        InstallationStatus status,
        string registryPath)
    {
        // Only Failed records whose exit code requires a reboot are candidates. A null record or
        // any other status is returned untouched.
        if (status?.Status != InstallationStatusType.Failed || !InstallerExitCodes.RequiresReboot(status.ExitCode))
            return status;

        // TickCount64 counts milliseconds since system start, so subtracting it from now gives the
        // boot time in UTC. Example: now 12:00 with 2 hours of uptime gives 10:00. A failure
        // stamped 09:30 predates that boot and is cleared, while one stamped 11:00 keeps waiting
        // for a reboot.
        var currentBootTime = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

        // If the failure happened after the system last booted, reboot is still pending — do not retry yet.
        if (status.StatusTimestamp >= currentBootTime)
        {
            _logger.LogInformation(
                "Failure for {Entitlement} occurred after the last system boot (FailureTime={FailureTime:O}, SystemBootTime={BootTime:O}), so reboot is still pending.",
                entitlementName, status.StatusTimestamp, currentBootTime);
            return status;
        }

        _logger.LogInformation(
            "Detected system restart since reboot-required failure for {Entitlement} (FailureTime={FailureTime:O}, SystemBootTime={BootTime:O}, ExitCode={ExitCode}). Clearing stale failure status to allow retry.",
            entitlementName, status.StatusTimestamp, currentBootTime, status.ExitCode);

        _telemetryService.AddBreadcrumbs(
            $"{entitlementName} reboot-required failure cleared after system restart");

        try
        {
            // All metadata fields are reset, and then the record is re-read so the caller sees
            // what was actually stored. If either step throws, the original failed record is
            // returned and processing continues with it.
            await _managedProductRegistry.ResetUpdateMetaDataAsync(registryPath, allMetadataFields: true).ConfigureAwait(false);
            return await _managedProductRegistry.GetInstallationStatusAsync(registryPath).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to clear stale reboot-required failure for {Entitlement}; proceeding with existing status.", entitlementName);
            _telemetryService.RecordException(ex);
            return status;
        }
    }

    private async Task ClearPendingUpdateAsync(string registryPath)
    {
        try
        {
            var existingStatus = await _managedProductRegistry.GetInstallationStatusAsync(registryPath).ConfigureAwait(false);

            existingStatus.IsPendingUpdate = false;
            existingStatus.UpdateDownloadUrl = string.Empty;
            existingStatus.PendingUpdateVersion = string.Empty;
            existingStatus.AssociatedPendingUpdateVersion = string.Empty;
            existingStatus.StatusTimestamp = DateTime.UtcNow;

            await _managedProductRegistry.SaveInstallationStatusAsync(registryPath, existingStatus).ConfigureAwait(false);
            _logger.LogInformation("Cleared pending update entries from registry");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear pending update entries from registry");
        }
    }

    /// <summary>
    /// Checks if ForceUpdateCheck registry value is set to 1 and clears it if so.
    /// Returns true when the flag was set and has been cleared.
    /// </summary>
    private bool CheckAndClearForceUpdateCheckFlag(string entitlementName)
    {
        try
        {
            var productRegistryPath = Path.Combine(ApplicationHelper.CompleteManagedProductsRegistryPath, entitlementName);
            // Splits the full path into a root hive and a subkey path. The key is opened read-only
            // first, and a writable handle is opened only after the flag is confirmed.
            var (registryKey, registryAddress) = RegistryHelper.ParseRegistryPath(productRegistryPath);

            using var key = registryKey.OpenSubKey(registryAddress, false);
            if (key == null)
                return false;

            var forceUpdateCheckValue = key.GetValue(ForceUpdateCheckRegistryValue);
            // Only a value whose text parses to the integer 1 counts: a DWORD 1 or the string "1"
            // sets the flag. "true", 2 or a missing value do not, and the registry is left
            // unchanged.
            if (forceUpdateCheckValue == null || !int.TryParse(forceUpdateCheckValue.ToString(), out var intValue) || intValue != 1)
                return false;  // Flag not set or not 1

            // Clear the flag by deleting it
            using var keyWrite = registryKey.OpenSubKey(registryAddress, true);
            if (keyWrite == null)
            {
                _logger.LogWarning("Unable to open registry key for writing to clear ForceUpdateCheck flag: {RegistryPath}", productRegistryPath);
                return false;
            }

            // Deleting the value makes the flag one-shot, and passing false keeps an
            // already-missing value from throwing. The flag is consumed before any update info is
            // examined, so a run with no update info still clears it.
            keyWrite.DeleteValue(ForceUpdateCheckRegistryValue, false);
            _logger.LogInformation("ForceUpdateCheck flag detected and cleared - will query Sparkle XML for TP update");

            return true;
        }
        catch (Exception ex)
        {
            // Any registry error is logged and treated as "flag not set", so the installed path
            // continues without the forced check.
            _logger.LogError(ex, "Failed to check/clear ForceUpdateCheck flag for {Entitlement}", entitlementName);
            return false;
        }
    }

    /// <summary>
    /// Handles Threat Protection-specific force update check logic.
    /// Checks ForceUpdateCheck flag, clears after reading, and saves TP update info to registry if update available.
    /// </summary>
    private async Task<InstallationStatus> ProcessThreatProtectionForceUpdateCheckAsync(
        string entitlementName,
        InstallationStatus installCheck,
        InstallationStatus status,
        string registryPath,
        ThreatProtectionUpdateInfo? tpUpdateInfo,
        CancellationToken cancellationToken)
    {
        // The rest of this method runs only when the flag was present and has just been cleared.
        if (!CheckAndClearForceUpdateCheckFlag(entitlementName))
            return status;

        _logger.LogInformation("ForceUpdateCheck flag detected - processing TP update info");

        // Without update info, or with info that reports no update, the flag stays consumed and
        // the registry record is returned unchanged.
        if (tpUpdateInfo?.UpdateAvailable == true)
        {
            _logger.LogInformation("TP update available - setting pending update in registry");

            // Set pending update in registry
            status.IsPendingUpdate = true;
            // These assignments mutate the registry record passed in before it is saved. Only
            // these four fields are changed by this method.
            status.UpdateDownloadUrl = tpUpdateInfo.DownloadUrl;
            status.AssociatedPendingUpdateVersion = tpUpdateInfo.AssociatedMelvinixVersion;
            status.StatusTimestamp = DateTime.UtcNow;
            await _managedProductRegistry.SaveInstallationStatusAsync(registryPath, status).ConfigureAwait(false);

            _logger.LogInformation("Pending TP update saved for MELVINIX v{MelvinixVersion}",
                tpUpdateInfo.AssociatedMelvinixVersion);

            // Re-read status after updating registry
            return await _managedProductRegistry.GetInstallationStatusAsync(registryPath).ConfigureAwait(false);
        }

        _logger.LogInformation("TP is up to date - no update needed");
        return status;
    }
}
