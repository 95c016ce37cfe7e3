/*
 * Drives the Threat Protection part of the app update flow, reacting both to update-state
 * transitions and to installer status events. HandleState accepts only the ValidationSucceeded to
 * ReadyToInstall transition. It then looks at the suite update for the main application: if the
 * main application is itself outdated, a pending Threat Protection update is written to the
 * managed product registry; otherwise the Threat Protection update is started at once or, when
 * already current, the versions are recorded. Installer progress arrives through
 * OnInstallationStatusChanged, which mirrors each phase into AppUpdateService. The suite version
 * kept in _productVersion is shared between both paths.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Modules.ThreatProtection.Service;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Services;
using MELVINIX.Updates;
using MELVINIX.Updates.Enums;
using MELVINIX.Updates.Handlers;
using MELVINIX.Updates.Interfaces;
using CyviNor.Services;
using CyviNor.Settings;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using MELVINIX.Orchestrator.Core.Events;
using static MELVINIX.Assets.Strings;

namespace MELVINIX.Core.Modules.Updates.Handlers;

/// <summary>
/// Registered as a low-priority handler that depends on the main application, so its decisions
/// hinge on whether that application's own update is outstanding.
/// </summary>
public class ThreatProtectionAppUpdateHandler : DefaultAppUpdateHandler, IStateHandler
{
    /// <summary>
    /// Registry location for this product's pending-update record, built once from the managed
    /// products root plus the WebProtection name.
    /// </summary>
    private readonly string _productRegistryPath;
    private readonly AppSettings _settings;
    private readonly IManagedProductService _managedProductService;
    private readonly IManagedProductStatusService _managedProductStatusService;
    private readonly ManagedProductRegistry _managedProductRegistry;
    private readonly AppUpdateService _appUpdateService;
    private readonly UserAccountService _userAccountService;
    private readonly ThreatProtectionNotificationService _notificationService;
    /// <summary>
    /// Suite version captured by HandleReadyToInstallState and read later by
    /// SaveThreatProtectionUpdateInfo and SetCurrentInstalledVersion, including from the status
    /// event; it stays null until a valid suite update has been seen.
    /// </summary>
    private Version? _productVersion;

    public ThreatProtectionAppUpdateHandler
    (
        ILoggerProvider loggerProvider,
        AppSettingsManager settingsManager,
        IManagedProductService managedProductService,
        IManagedProductStatusService managedProductStatusService,
        ManagedProductRegistry managedProductRegistry,
        UserAccountService userAccountService,
        AppUpdateService appUpdateService,
        ThreatProtectionNotificationService notificationService
    ) : base(loggerProvider)
    {
        // Each dependency is required, and the constructor throws ArgumentNullException on the
        // first one that is null, so a partly built handler never subscribes to status events.
        _settings = settingsManager?.Settings ?? throw new ArgumentNullException(nameof(settingsManager));
        _managedProductService = managedProductService ?? throw new ArgumentNullException(nameof(managedProductService));
        _managedProductStatusService = managedProductStatusService ?? throw new ArgumentNullException(nameof(managedProductStatusService));
        _managedProductRegistry = managedProductRegistry ?? throw new ArgumentNullException(nameof(managedProductRegistry));
        _appUpdateService = appUpdateService ?? throw new ArgumentNullException(nameof(appUpdateService));
        _userAccountService = userAccountService ?? throw new ArgumentNullException(nameof(userAccountService));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));

        _productRegistryPath = Path.Combine
        (
            ApplicationHelper.CompleteManagedProductsRegistryPath,
            ProductAccess.WebProtection.ToString()
        );

        // Subscribing here means installer status events reach this handler even when no update
        // was started through HandleState, for example when an install is triggered elsewhere.
        _managedProductStatusService.StatusChanged += OnInstallationStatusChanged;
    }

    public override string AppName => ThreatProtectionAppName;
    /// <summary>
    /// The main application is the only dependency; an outdated entry for it in the suite defers
    /// the Threat Protection install.
    /// </summary>
    public override string[] DependsOnAppList => new string[] { Strings.ApplicationName };

    public override HandlerPriority HandlerPriority => HandlerPriority.Low;

    public override async Task<StateActionResult> HandleState(AppUpdateState previousState, AppUpdateState currentState, object? args)
    {
        // Entitlement is checked before any state logic, so a user without WebProtection access
        // never reaches the update path and always gets a NotStarted result.
        if (!_userAccountService.HasAccess(ProductAccess.WebProtection))
        {
            _logger.LogWarning("User doesn't have the web protection entitlement assigned.");
            return new StateActionResult(false, AppUpdateState.NotStarted);
        }

        try
        {
            // Only the ValidationSucceeded to ReadyToInstall transition does work; every other
            // pair of states returns NotStarted with its first flag false.
            return (previousState, currentState) switch
            {
                (AppUpdateState.ValidationSucceeded, AppUpdateState.ReadyToInstall) => await HandleReadyToInstallState(args),
                _ => new StateActionResult(false, AppUpdateState.NotStarted)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in TP state handler");
            // Any exception from the ready-to-install path is turned into StateActionResult.Reset
            // rather than being passed to the caller.
            return StateActionResult.Reset;
        }
    }

    /// <summary>
    /// Chooses between deferring, skipping or starting the Threat Protection update from the
    /// product suite attached to the main application's update info.
    /// </summary>
    private async Task<StateActionResult> HandleReadyToInstallState(object? args)
    {
        IProductSuit? productSuit = null;
        var result = new StateActionResult(false, AppUpdateState.NotStarted);

        // The transition args must be an IUpdateInfo array; anything else, including null, ends
        // here with the default NotStarted result.
        if (args is not IUpdateInfo[] updates)
        {
            _logger.LogWarning("HandleUpdateConfirmedState: Invalid data {data}", args);
            return result;
        }

        // The suite information hangs off the main application's update entry, matched by name
        // without regard to case, not off an entry for Threat Protection itself.
        var updateInfo = updates?.FirstOrDefault(item => item.AppName.Equals(ApplicationName, StringComparison.OrdinalIgnoreCase));
        if (updateInfo is null || (productSuit = updateInfo.ProductSuitInfo) is null)
        {
            _logger.LogDebug("No MELVINIX update or Invalid product information");
            return result;
        }

        var tpUpdate = productSuit.GetProduct(AppName);
        // The null-conditional makes a missing product and an invalid one take the same branch,
        // and this exit is the only early return that sets the first flag to true.
        if (tpUpdate?.IsValid() != true)
        {
            _logger.LogError("Invalid Threat Protection update parameters.");
            return new StateActionResult(true, AppUpdateState.NotStarted);
        }

        // Stored before any branching so that every later path, including the status event for a
        // deferred install, can record the suite version.
        _productVersion = productSuit.Version;

        // True when any suite product named in DependsOnAppList reports Outdated; for example, a
        // suite listing the main application as Outdated and Threat Protection as Outdated gives
        // true and takes the save branch below.
        var hasDependencyAppUpdate = productSuit.Products.Where(app => DependsOnAppList.Contains(app.Name, StringComparer.OrdinalIgnoreCase))
                                                      .Any(product => product.Status == VersionCheckStatus.Outdated);

        _logger.LogInformation("Threat protection update handler - HasDependencyAppUpdate = {hasDependencyUpdate}", hasDependencyAppUpdate);

        // With both the main application and Threat Protection outdated, the install is only
        // recorded as pending in the registry; the result then stays NotStarted so this handler
        // does not install now.
        if (hasDependencyAppUpdate && tpUpdate.Status == VersionCheckStatus.Outdated)
        {
            var isSuccess = await SaveThreatProtectionUpdateInfo(tpUpdate);
            if (!isSuccess)
            {
                // A failed save resets the state machine; if the main application is outdated and
                // the save succeeds, the method falls through and returns the default NotStarted
                // result.
                return StateActionResult.Reset;
            }
        }

        if (!hasDependencyAppUpdate)
        {
            if (tpUpdate.Status == VersionCheckStatus.AlreadyUpToDate)
            {
                _logger.LogInformation("Already up-to-date. Skipping update and setting product version to {productVersion}", _productVersion);
                // Called without a Threat Protection version, so only the suite version is
                // recorded on this path.
                SetCurrentInstalledVersion();
                return StateActionResult.Reset;
            }
                        
            // The returned task is not awaited, so the Installing result below is returned at once
            // while install progress arrives later through OnInstallationStatusChanged.
            InitiateThreatProtectionUpdate(tpUpdate);
            var statusInfo = new ProductStatusInfo()
            {
                CurrentAction = RequestAction.Update,
                ProductAccess = ProductAccess.WebProtection,
            };
            result = new StateActionResult(true, AppUpdateState.Installing, statusInfo);
        }

        return result;
    }

    /// <summary>
    /// Translates installer status events for WebProtection into app status and lazy state actions
    /// on AppUpdateService; events for other products, without a phase, or without entitlement are
    /// dropped.
    /// </summary>
    private async void OnInstallationStatusChanged(object? sender, ProductStatusChangedEventArgs e)
    {
        ProductStatusInfo? statusInfo = default;
        if (!_userAccountService.HasAccess(ProductAccess.WebProtection) ||
            (statusInfo = e.StatusInfo) is null || statusInfo.ProductAccess != ProductAccess.WebProtection ||
            !statusInfo.CurrentPhase.HasValue)
        {
            _logger.LogDebug("Threat protection update status received with invalid or no access.");
            return;
        }

        if(_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Threat protection update status handler. ProductAccess={ProductAccess};CurrentPhase={CurrentPhase};Status={status}", statusInfo.ProductAccess, statusInfo.CurrentPhase, statusInfo.Status);
        }

        try
        {
            switch (statusInfo.Status)
            {
                // NotStarted is pushed before Installing so the update service restarts its state
                // sequence and then enters Installing with a cloned copy of the event's status
                // info.
                case InstallationStatusType.Preparing:
                    _logger.LogInformation("Threat protection update started. {Version}", statusInfo.Version);
                    _appUpdateService.SetAppStatus(Strings.ApplicationName, Strings.ThreatProtectionPro, hasError: false, inProgress: true, updateAvailable: false);
                    await _appUpdateService.HandleLazyStateActionAsync(new StateActionResult(true, AppUpdateState.NotStarted));
                    var result = new StateActionResult(true, AppUpdateState.Installing, statusInfo.Clone());
                    await _appUpdateService.HandleLazyStateActionAsync(result);
                    break;

                case InstallationStatusType.Installed:
                    // An AlreadyInstalled exit code means the installer made no change, which is
                    // used below only to decide whether to show the completion notification.
                    var isNoOpInstall = statusInfo.ExitCode == InstallerExitCode.AlreadyInstalled;
                    _logger.LogInformation(
                        "Threat protection update completed. {Version}; ExitCode={ExitCode}; NothingInstalled={NothingInstalled}",
                        statusInfo.Version,
                        statusInfo.ExitCode,
                        isNoOpInstall);

                    _appUpdateService.SetAppStatus(Strings.ApplicationName, inProgress: false, hasError: false, updateAvailable: false);
                    await _appUpdateService.HandleLazyStateActionAsync(new StateActionResult(true, AppUpdateState.Installed, AppName));

                    // Prefer the version reported by the orchestrator, but fall back to the
                    // installation checker when the reported version is missing/zero.
                    var resolvedTpVersion = await ResolveInstalledTpVersionAsync(statusInfo.Version);
                    // Records the suite version from _productVersion together with the resolved
                    // Threat Protection version; a null result from the resolver leaves the Threat
                    // Protection version unchanged.
                    SetCurrentInstalledVersion(resolvedTpVersion);

                    if (isNoOpInstall)
                    {
                        _logger.LogWarning("Suppressing the installation-completed notification: the installer reported AlreadyInstalled and did nothing.");
                    }
                    else
                    {
                        _notificationService.ShowInstallationCompleted();
                    }
                    break;

                case InstallationStatusType.Failed:
                case InstallationStatusType.Cancelled:
                    // The ExitCode placeholder is filled only on failure: a Failed status with
                    // exit code 5 logs "; 5", while a Cancelled status logs an empty string.
                    _logger.LogInformation("Threat protection update {Status}. {Version};{ExitCode}", statusInfo.Status, statusInfo.Version, statusInfo.Status == InstallationStatusType.Failed ? $"; {statusInfo.ExitCode}" : string.Empty);
                    // Only Failed marks the app as errored; Cancelled clears progress without an
                    // error, and both return the state machine to NotStarted.
                    _appUpdateService.SetAppStatus(Strings.ApplicationName, hasError: statusInfo.Status == InstallationStatusType.Failed, inProgress: false);
                    await _appUpdateService.HandleLazyStateActionAsync(new StateActionResult(true, AppUpdateState.NotStarted));
                    break;

                case InstallationStatusType.Installing:
                    _logger.LogInformation("Threat protection update InProgress. {Version}", statusInfo.Version);
                    _appUpdateService.SetAppStatus(Strings.ApplicationName, Strings.ThreatProtectionPro, hasError: false, inProgress: true);
                    break;

                default:
                    _logger.LogInformation("Threat protection update. {Version}", statusInfo.Version);
                    break;
            }
        }
        catch(Exception ex)
        {
            // Any exception while handling a phase marks the app as errored and resets to
            // NotStarted, so the update state is not left in progress.
            _logger.LogError(ex, "Error handling installation status change for {Product}", statusInfo?.ProductAccess);
            _appUpdateService.SetAppStatus(Strings.ApplicationName, hasError: true, inProgress: false);
            await _appUpdateService.HandleLazyStateActionAsync(new StateActionResult(true, AppUpdateState.NotStarted));
        }
    }

    /// <summary>
    /// Writes a pending-update record for the registry path so the Threat Protection install can
    /// follow once the main application has updated; only a null product or an exception makes it
    /// return false.
    /// </summary>
    private async Task<bool> SaveThreatProtectionUpdateInfo(IProduct tpUpdate)
    {
        if (tpUpdate is null)
        {
            _logger.LogError("tpUpdate cannot be null while saving TP update info.");
            return false;
        }

        _logger.LogInformation("Saving Threat Protection update info in registry. Version={Version}", tpUpdate.Version);
        try
        {
            // Status is left null and IsPendingUpdate set, pairing the Threat Protection version
            // and download URL with the suite version it belongs to.
            var status = new InstallationStatus()
            {
                Status = null,
                IsPendingUpdate = true,
                PendingUpdateVersion = tpUpdate.Version.ToString(),
                AssociatedPendingUpdateVersion = _productVersion.ToString(),
                UpdateDownloadUrl = tpUpdate.Url
            };

            var isSaved = await _managedProductRegistry.TrySavePendingUpdateAsync(_productRegistryPath, status);
            // A false result from the registry is only logged and the method still returns true,
            // so the caller does not reset in that case.
            if (!isSaved)
            {
                _logger.LogWarning(
                    "Threat Protection update info not saved: a permanent failure state was preserved. Skipped Version={PendingVersion}; Url={UpdateDownloadUrl}. Auto-install will not be re-attempted; recovery requires the manual Install action.",
                    tpUpdate.Version,
                    tpUpdate.Url);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while initiating the TP update");
        }
        return false;
    }

    /// <summary>
    /// Starts the product update on a thread-pool task; failures and exceptions inside the task are
    /// logged and never reach the caller.
    /// </summary>
    private Task InitiateThreatProtectionUpdate(IProduct tpUpdate)
    {
        if (tpUpdate == null)
        {
            _logger.LogError("tpUpdate cannot be null while initiating update.");
            return Task.CompletedTask;
        }
        return Task.Run(async () =>
        {
            _logger.LogInformation("Initiating Threat Protection update.Version={Version}", tpUpdate.Version);
            try
            {
                var isSuccess = await _managedProductService.UpdateProductAsync(ProductAccess.WebProtection, tpUpdate.Url);
                if (!isSuccess)
                {
                    _logger.LogDebug("Threat Protection update failed. Version={Version}", tpUpdate.Version);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while initiating Threat Protection update");
            }
        });
    }

    /// <summary>
    /// Records installed versions: the suite version goes both to ApplicationHelper and to the main
    /// application's entry, and the Threat Protection version is applied only when it is present
    /// and greater than new Version().
    /// </summary>
    private void SetCurrentInstalledVersion(Version? tpVersion = null)
    {
        try
        {
            _logger.LogWarning("Setting currently installed version. Product Version : {productVersion}, TP Version: {tpVersion}", _productVersion, tpVersion);
            if (_productVersion != null)
            {
                ApplicationHelper.SetProductVersion(_productVersion);
                _appUpdateService.SetInstalledVersion(ApplicationName, _productVersion);
            }
            else
            {
                _logger.LogWarning("MELVINIX product-suite version is null. Skipping MELVINIX version update");
            }

            // new Version() is 0.0, so a version such as 3.1 is applied while null or 0.0 is
            // skipped with a warning.
            if (tpVersion != null && tpVersion > new Version())
            {
                _appUpdateService.SetInstalledVersion(AppName, tpVersion);
            }
            else
            {
                _logger.LogWarning("TP version is null or zero ({Version}). Skipping TP version update", tpVersion);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while setting product version");
        }
    }

    /// <summary>
    /// Resolves the newly-installed Threat Protection version after an install
    /// completes, falling back to the installation checker when the reported
    /// version is missing or zero.
    /// </summary>
    private async Task<Version?> ResolveInstalledTpVersionAsync(string? reportedVersion)
    {
        try
        {
            // A reported string such as "2.5.1" parses and is used directly; null, an empty
            // string, unparseable text or "0.0" fall through to the installation checker.
            if (Version.TryParse(reportedVersion, out var parsed) && parsed > new Version())
            {
                _logger.LogInformation("Resolved TP installed version from orchestrator status: {Version}", parsed);
                return parsed;
            }

            _logger.LogWarning("Installed TP version from status is missing or zero: '{Version}' - falling back to installation checker", reportedVersion);

            var status = await _managedProductStatusService.GetInstallationStatusAsync(ProductAccess.WebProtection).ConfigureAwait(false);
            // The checker's version is used only when it reports the product as installed and its
            // version parses above 0.0; otherwise null is returned after the warning below.
            if (status?.IsInstalled == true && Version.TryParse(status.Version, out var detected) && detected > new Version())
            {
                _logger.LogInformation("Resolved TP installed version from installation checker: {Version}", detected);
                return detected;
            }

            _logger.LogWarning(
                "Installation checker could not provide a valid TP version (IsInstalled={IsInstalled}, Version='{Version}')",
                status?.IsInstalled,
                status?.Version);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resolving installed TP version after install");
        }

        return null;
    }
}
