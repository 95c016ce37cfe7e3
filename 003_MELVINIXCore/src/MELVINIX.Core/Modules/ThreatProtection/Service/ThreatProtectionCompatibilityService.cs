/*
 * Decides whether the Threat Protection agent, registered under ProductAccess.WebProtection, can
 * still be driven by this build, and exposes the result as a degraded flag and a retry-in-progress
 * flag that the UI reads after StateChanged. InitializeAsync runs once and compares the live
 * installed version with MinimumAgentVersion, the registry's failed or pending update and the flag
 * persisted in settings. OnManagedProductStatusChanged then moves the flag as installer statuses
 * arrive. RetryAgentUpdateAsync reruns the update and clears the flag only after
 * ConfirmRecoveryAsync rechecks the installed version. A below-minimum agent with no failed update
 * is instead kept as a persisted mismatch record, which is reported to telemetry once it survives
 * into a later run and again when a later run sees it resolved. Shared fields are changed under
 * _stateLock, while events and telemetry are raised after the lock is released.
 */
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Orchestrator.Core.Events;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Services;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Services;
using CyviNor.Settings;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.Service
{
    /// <summary>
    /// Watches the Threat Protection managed product for conditions that make its agent unusable
    /// by this app build, and tells the UI to degrade agent-dependent controls.
    /// The two triggers watched here are:
    ///   1. A failed agent update on record.
    ///   2. The installed agent being older than the MinimumAgentVersion this build requires.
    /// </summary>
    public class ThreatProtectionCompatibilityService
    {
        // Telemetry fingerprints for the observed-mismatch events.
        private const string AgentMismatchDetectedFingerprint = "tp-agent-mismatch-detected";
        /// <summary>
        /// Passed as the only fingerprint of the resolved event in ReportAgentMismatchResolved,
        /// while the constant above goes with the detected event in ReportAgentMismatchDetected.
        /// </summary>
        private const string AgentMismatchResolvedFingerprint = "tp-agent-mismatch-resolved";
        /// <summary>
        /// Value of the record_source tag on both mismatch events; both are only reached from
        /// InitializeAsync, through RecordAgentMismatch and ReportAgentMismatchResolved.
        /// </summary>
        private const string MismatchTriggerStartupCheck = "startup_version_check";
        /// <summary>
        /// Tag value used when a record has no first-seen instant, or when a stored record has no
        /// '|' separator and so yields no recorded minimum.
        /// </summary>
        private const string UnknownTagValue = "unknown";
        private readonly IManagedProductService _managedProductService;
        private readonly IManagedProductStatusService _managedProductStatusService;
        private readonly ManagedProductRegistry _managedProductRegistry;
        private readonly AppSettingsManager _settingsManager;
        private readonly ITelemetryService _telemetryService;
        private readonly ILogger _logger;
        /// <summary>
        /// Registry location of the product record, built once in the constructor; InitializeAsync
        /// and ResolveUpdateUrlAsync read the record's status, last action, pending-update version
        /// and download URL from it.
        /// </summary>
        private readonly string _productRegistryPath;
        /// <summary>
        /// Guards every mutable field below; the public getters also take it, so a reader never
        /// sees a transition that SetAgentUpdateFailed has only partly applied.
        /// </summary>
        private readonly object _stateLock = new();
        /// <summary>
        /// The degraded flag; after construction it changes only in SetAgentUpdateFailed, which
        /// also mirrors it into settings through PersistAgentUpdateFailed.
        /// </summary>
        private bool _isAgentUpdateFailed;
        /// <summary>
        /// Set at the start of RetryAgentUpdateAsync and reset in its finally block; a second call
        /// made while it is true returns false without doing anything.
        /// </summary>
        private bool _isRetryInProgress;
        /// <summary>
        /// Download URL captured with a failure; a later failure that brings a blank URL leaves it
        /// unchanged, and clearing the failure sets it to null. RetryAgentUpdateAsync uses it only
        /// when the registry has no URL.
        /// </summary>
        private string _updateDownloadUrl;
        /// <summary>
        /// Version a retry must reach before the failure is cleared; ConfirmRecoveryAsync falls
        /// back to MinimumAgentVersion when it is null or does not parse.
        /// </summary>
        private string _expectedAgentVersion;
        /// <summary>
        /// Exit code of the latest failed or no-op update; RaiseRetryFailed takes it and resets it,
        /// so each code reaches RetryFailed at most once.
        /// </summary>
        private InstallerExitCode? _lastFailureExitCode;
        /// <summary>
        /// Cleared when a retry starts and set by the status handler when an update or install ends
        /// with AlreadyInstalled, so a retry whose update call reported success can still count as
        /// failed.
        /// </summary>
        private bool _lastOperationWasNoOp;
        /// <summary>
        /// Set under the lock before the first await in InitializeAsync, so the check runs at most
        /// once per instance, even when that run throws or a second call overlaps it.
        /// </summary>
        private bool _isInitialized;

        // Persisted observed-mismatch record: "InstalledVersion|MinimumVersion". Only read and
        // written under _stateLock; persisted via the settings manager after each transition.
        private string _observedMismatchVersions;
        // Whether an agent update was pending when the mismatch record was written. Only read
        // under _stateLock.
        private bool _observedMismatchHadPendingUpdate;
        // True only when the current observed-mismatch record was written by an earlier run.
        // Only read and written under _stateLock.
        private bool _isMismatchFromPreviousSession;
        // UTC instant the mismatch record was first created; kept across rewrites of the same
        // record. Only read and written under _stateLock; persisted alongside the record via
        // ObservedMismatchFirstSeenOn.
        private DateTime? _observedMismatchFirstSeenOn;
        // Whether the mismatch-detected telemetry was already reported for the current record.
        // Persisted in settings.ThreatProtection.ObservedMismatchDetectionReported. Only read and
        // written under _stateLock.
        private bool _isMismatchDetectionReported;

        /// <summary>
        /// Loads every persisted Threat Protection field into memory, derives whether a stored
        /// mismatch record came from an earlier run, and subscribes to installer status changes.
        /// The live agent is not checked here; InitializeAsync does that.
        /// </summary>
        public ThreatProtectionCompatibilityService(IManagedProductService managedProductService,
                                                    IManagedProductStatusService managedProductStatusService,
                                                    ManagedProductRegistry managedProductRegistry,
                                                    AppSettingsManager settingsManager,
                                                    ITelemetryService telemetryService,
                                                    ILoggerProvider loggerProvider)
        {
            Guard.Requires.NotNull(managedProductService, nameof(managedProductService));
            Guard.Requires.NotNull(managedProductStatusService, nameof(managedProductStatusService));
            Guard.Requires.NotNull(managedProductRegistry, nameof(managedProductRegistry));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));

            _managedProductService = managedProductService;
            _managedProductStatusService = managedProductStatusService;
            _managedProductRegistry = managedProductRegistry;
            _settingsManager = settingsManager;
            _telemetryService = telemetryService;
            _logger = loggerProvider.CreateLogger(nameof(ThreatProtectionCompatibilityService));
            // The record lives under the managed-products registry root, in an entry named after
            // ProductAccess.WebProtection.
            _productRegistryPath = Path.Combine(
                ApplicationHelper.CompleteManagedProductsRegistryPath,
                ProductAccess.WebProtection.ToString());

            // Seed from persisted settings so the degraded state survives an app restart. The real
            // status is re-checked in InitializeAsync, which can confirm or clear it.
            _isAgentUpdateFailed = _settingsManager.Settings?.ThreatProtection?.AgentUpdateFailed ?? false;
            // A missing settings section leaves the record null, which ReportAgentMismatchResolved
            // treats as no record.
            _observedMismatchVersions = _settingsManager.Settings?.ThreatProtection
                                                        ?.ObservedIncompatibleAgentVersions;
            _observedMismatchHadPendingUpdate = _settingsManager.Settings?.ThreatProtection
                                                                ?.ObservedMismatchHadPendingUpdate ?? false;
            _observedMismatchFirstSeenOn = _settingsManager.Settings?.ThreatProtection
                                                           ?.ObservedMismatchFirstSeenOn;
            _isMismatchDetectionReported = _settingsManager.Settings?.ThreatProtection
                                                           ?.ObservedMismatchDetectionReported ?? false;
            // A persisted record was written by an earlier run.
            _isMismatchFromPreviousSession = !string.IsNullOrEmpty(_observedMismatchVersions);

            if (_isAgentUpdateFailed)
            {
                _logger.LogInformation("Seeded the degraded Threat Protection UI state from the persisted agent-update failure; InitializeAsync will confirm or clear it.");
            }

            // Subscribing in the constructor means status events that arrive before
            // InitializeAsync runs already move the degraded flag.
            _managedProductStatusService.StatusChanged += OnManagedProductStatusChanged;
        }

        /// <summary>
        /// Fires when the degraded state or its retry state changes. Consumers must marshal to the
        /// UI thread themselves and must not block this thread.
        /// </summary>
        public event Action StateChanged;

        /// <summary>
        /// Fires after a retry completes with a failure, carrying the installer exit code so the UI
        /// can show explicit guidance instead of a generic retry prompt.
        /// </summary>
        public event Action<InstallerExitCode> RetryFailed;

        /// <summary>True when the Threat Protection agent cannot be driven by this build.</summary>
        public bool IsAgentUpdateFailed
        {
            get
            {
                lock (_stateLock) { return _isAgentUpdateFailed; }
            }
        }

        /// <summary>True while a user-triggered retry is in flight.</summary>
        public bool IsRetryInProgress
        {
            get
            {
                lock (_stateLock) { return _isRetryInProgress; }
            }
        }

        /// <summary>
        /// Reads both flags inside one lock, so the pair is consistent; two separate property reads
        /// could straddle a transition.
        /// </summary>
        public (bool isAgentUpdateFailed, bool isRetryInProgress) GetState()
        {
            lock (_stateLock)
            {
                return (_isAgentUpdateFailed, _isRetryInProgress);
            }
        }

        /// <summary>
        /// Marks the service initialized and determines whether the installed Threat Protection
        /// agent meets MinimumAgentVersion, degrading or restoring the agent-dependent UI from the
        /// installed version, the failed or pending update on record and the persisted flag.
        /// Runs only once.
        /// </summary>
        public async Task InitializeAsync()
        {
            lock (_stateLock)
            {
                if (_isInitialized)
                {
                    return;
                }

                // Set before any await, so a concurrent or later call returns at once, even while
                // this run is still in progress or after it has failed.
                _isInitialized = true;
            }

            try
            {
                // Two sources are read. The registry record gives the last request's status,
                // action, pending-update version and URL. The status service gives the live
                // IsInstalled and Version that every version comparison below uses.
                var installed = await _managedProductRegistry.GetInstallationStatusAsync(_productRegistryPath)
                                                              .ConfigureAwait(false);
                var liveInstalled = await _managedProductStatusService.GetInstallationStatusAsync(
                    ProductAccess.WebProtection).ConfigureAwait(false);

                // An agent that is missing or not installed leaves the degraded flag and the
                // mismatch record untouched.
                if (liveInstalled?.IsInstalled != true)
                {
                    _logger.LogInformation("Compatibility check skipped: Threat Protection is not installed (IsInstalled={IsInstalled}).",
                                           liveInstalled?.IsInstalled);
                    return;
                }

                var canParseInstalled = Version.TryParse(liveInstalled.Version, out var installedVersionValue);
                var canParseMinimum = Version.TryParse(_settingsManager.Settings?.ThreatProtection?.MinimumAgentVersion,
                                                       out var minimumAgentVersion);
                // meetsMinimum is null when either string fails to parse. Example: installed
                // "4.1.7" against minimum "4.2" gives false. Installed "4.2" against "4.2.0" is
                // also false, because Version ranks a missing build component below 0.
                bool? meetsMinimum = canParseInstalled && canParseMinimum ? installedVersionValue >= minimumAgentVersion : null;

                var persistedFailureFlag = _settingsManager.Settings?.ThreatProtection?.AgentUpdateFailed ?? false;

                // Only a failed request whose last action was Update counts; a failed install does
                // not.
                var hasFailedUpdate = installed?.Status == InstallationStatusType.Failed &&
                                      installed.LastRequestAction == RequestAction.Update;

                var hasPendingUpdate = installed?.IsPendingUpdate ?? false;
                // True only when installed is non-null (both hasFailedUpdate and hasPendingUpdate
                // require it, so installed is never null when PendingUpdateVersion is read), the
                // pending version parses, and the installed version is strictly lower. Example:
                // installed 4.1.7 with pending 4.2.0 gives true; installed 4.2.0 with pending
                // 4.2.0 gives false.
                var hasBelowMinimumPendingUpdate = (hasFailedUpdate || hasPendingUpdate) &&
                                                   Version.TryParse(installed.PendingUpdateVersion, out var pendingUpdateVersion) &&
                                                   canParseInstalled &&
                                                   installedVersionValue < pendingUpdateVersion;

                _logger.LogInformation("Threat Protection compatibility check: InstalledVersion={InstalledVersion}; MinimumVersion={MinimumVersion}; MeetsMinimum={MeetsMinimum}; PendingVersion={PendingVersion}; HasFailedUpdate={HasFailedUpdate}; HasPendingUpdate={HasPendingUpdate}; FailedLastSession={FailedLastSession}",
                                       liveInstalled.Version,
                                       _settingsManager.Settings?.ThreatProtection?.MinimumAgentVersion,
                                       meetsMinimum,
                                       installed?.PendingUpdateVersion,
                                       hasFailedUpdate,
                                       hasPendingUpdate,
                                       persistedFailureFlag);

                // Resolve the mismatch record against the installed version whenever one is present,
                // before the trigger checks below.
                ReportAgentMismatchResolved(liveInstalled.Version);

                // Without a failed update or a carried-over flag, nothing here degrades the UI,
                // whatever the versions say; only the mismatch record can change. The branches
                // after this block run only when at least one of the two is set.
                if (!hasFailedUpdate && !persistedFailureFlag)
                {
                    _logger.LogInformation("Compatibility check passed: no failed Threat Protection update recorded, and none carried over. InstalledVersion={InstalledVersion}; HasPendingUpdate={HasPendingUpdate}",
                                           liveInstalled.Version,
                                           hasPendingUpdate);

                    // Observed mismatch: the installed agent is below the required minimum while no
                    // failed agent update explains it, so the UI stays enabled. Record it here.
                    if (meetsMinimum == false)
                    {
                        // meetsMinimum can only be false when the minimum parsed, so
                        // minimumAgentVersion is non-null here.
                        RecordAgentMismatch(liveInstalled.Version, minimumAgentVersion.ToString(), hasPendingUpdate);
                    }

                    return;
                }

                // The branches below are tried in order and the first match returns: below the
                // minimum, behind a queued update, failed with versions that cannot be compared,
                // and finally the persisted flag alone.
                if (meetsMinimum == false)
                {
                    _logger.LogWarning("Installed Threat Protection agent {InstalledVersion} is below the {MinimumVersion} this build requires. Degrading agent-dependent UI.",
                                       liveInstalled.Version,
                                       minimumAgentVersion);
                    // The expected version becomes the minimum. The registry URL may be null, in
                    // which case SetAgentUpdateFailed keeps any URL it already holds.
                    SetAgentUpdateFailed(true, installed?.UpdateDownloadUrl, minimumAgentVersion.ToString());
                    return;
                }

                // Reached when the agent meets the minimum, or the versions could not be compared,
                // but a failed or pending update targets a newer version than the one installed.
                if (hasBelowMinimumPendingUpdate)
                {
                    _logger.LogWarning("Installed Threat Protection agent {InstalledVersion} is behind the queued {PendingVersion}. Degrading agent-dependent UI.",
                                       liveInstalled.Version,
                                       installed.PendingUpdateVersion);
                    SetAgentUpdateFailed(true, installed.UpdateDownloadUrl, installed.PendingUpdateVersion);
                    return;
                }

                // A failure on record with no possible comparison degrades the UI rather than
                // assuming the agent works. Example: a missing MinimumAgentVersion setting
                // together with a failed update leaves meetsMinimum null and lands here.
                if (hasFailedUpdate && meetsMinimum == null)
                {
                    _logger.LogWarning("A failed Threat Protection update is on record and the installed version could not be validated (InstalledVersion={InstalledVersion}; MinimumVersion={MinimumVersion}). Degrading agent-dependent UI.",
                                       liveInstalled.Version,
                                       _settingsManager.Settings?.ThreatProtection?.MinimumAgentVersion);
                    SetAgentUpdateFailed(true, installed.UpdateDownloadUrl, installed.PendingUpdateVersion);
                    return;
                }

                // At this point either no failed update is recorded or the agent meets the
                // minimum, so only the carried-over flag can still decide the state.
                if (persistedFailureFlag)
                {
                    if (meetsMinimum == true)
                    {
                        _logger.LogInformation("Clearing the persisted agent-update failure: installed {InstalledVersion} meets the required {MinimumVersion}.",
                                               liveInstalled.Version,
                                               minimumAgentVersion);
                        // Clearing also nulls the stored URL and expected version and saves the
                        // flag as false.
                        SetAgentUpdateFailed(false, null, null);
                    }
                    else
                    {
                        _logger.LogWarning("Restoring the degraded UI from the persisted agent-update failure (no version evidence available).");
                        // Reached only when meetsMinimum is null, because a false result returned
                        // earlier.
                        SetAgentUpdateFailed(true,
                                             installed?.UpdateDownloadUrl,
                                             installed?.PendingUpdateVersion);
                    }

                    return;
                }

                // Also reached when a failed update is recorded but the agent already meets the
                // minimum, no newer update is queued and no flag carried over; the degraded flag
                // is not changed on this path.
                _logger.LogInformation("Compatibility check passed: the installed Threat Protection agent is usable by this build.");
            }
            catch (Exception ex)
            {
                // Fail safe: if the check itself errors, leave the current state untouched rather
                // than guessing and locking the UI out of working controls.
                _logger.LogError(ex, "Failed to evaluate the Threat Protection agent compatibility state.");
            }
        }

        /// <summary>
        /// Re-runs the failed agent update from the saved pending-update URL.
        /// Returns true when the update reported success and was not a no-op.
        /// </summary>
        public async Task<bool> RetryAgentUpdateAsync()
        {
            // Both values are copied under the lock, so the retry works from one matching pair of
            // URL and expected version even if a status event replaces them meanwhile.
            string updateUrl;
            string expectedVersion;

            lock (_stateLock)
            {
                if (_isRetryInProgress)
                {
                    _logger.LogInformation("Threat Protection agent update retry ignored: an attempt is already in flight.");
                    // This return happens before the try block, so the finally block does not run
                    // and no StateChanged is raised for the ignored call.
                    return false;
                }

                _isRetryInProgress = true;
                updateUrl = _updateDownloadUrl;
                expectedVersion = _expectedAgentVersion;
                // Reset so that only an AlreadyInstalled status handled during this retry marks it
                // as a no-op.
                _lastOperationWasNoOp = false;
            }

            // Raised after the lock is released, so consumers already read IsRetryInProgress as
            // true.
            RaiseStateChanged();

            try
            {
                // Prefer the URL persisted in the product registry, then the one captured with the
                // failure, then the app-settings installer URL.
                updateUrl = await ResolveUpdateUrlAsync(updateUrl).ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(updateUrl))
                {
                    _logger.LogError("Cannot retry the Threat Protection agent update: no download URL could be resolved.");
                    // Unknown is only the fallback; an exit code stored by an earlier status event
                    // still takes precedence in RaiseRetryFailed.
                    RaiseRetryFailed(InstallerExitCode.Unknown);
                    return false;
                }

                _logger.LogInformation("Retrying the Threat Protection agent update from {Url}.", updateUrl);

                var isSuccess = await _managedProductService.UpdateProductAsync(
                    ProductAccess.WebProtection, updateUrl).ConfigureAwait(false);

                bool wasNoOp;
                lock (_stateLock)
                {
                    // Read after the update call returns, so an AlreadyInstalled status handled
                    // while the update ran is taken into account.
                    wasNoOp = _lastOperationWasNoOp;
                }

                _logger.LogInformation("Threat Protection agent update retry completed. Success={Success}; WasNoOp={WasNoOp}",
                                       isSuccess, wasNoOp);

                // The method returns true here even when ConfirmRecoveryAsync keeps the degraded
                // state, so IsAgentUpdateFailed, not the return value, shows whether the UI was
                // restored.
                if (isSuccess && !wasNoOp)
                {
                    await ConfirmRecoveryAsync(expectedVersion).ConfigureAwait(false);
                    return true;
                }

                // Uses the exit code stored by the status handler if there is one, otherwise
                // Failed. Example: a retry that ended in AlreadyInstalled reports
                // AlreadyInstalled.
                RaiseRetryFailed();
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Threat Protection agent update retry threw.");
                RaiseRetryFailed(InstallerExitCode.Unknown);
                return false;
            }
            finally
            {
                lock (_stateLock)
                {
                    // Runs on every path after the flag was set, including the returns inside the
                    // try and any exception, and is followed by a StateChanged announcing the end
                    // of the retry.
                    _isRetryInProgress = false;
                }

                RaiseStateChanged();
            }
        }

        /// <summary>
        /// Verifies that a now-successful update left the agent installed and at or above the
        /// expected version before clearing the degraded state.
        /// </summary>
        private async Task ConfirmRecoveryAsync(string expectedVersion)
        {
            try
            {
                // Any exception in this check is logged and the degraded state is kept, the same
                // outcome as the early returns.
                var installed = await _managedProductStatusService.GetInstallationStatusAsync(
                    ProductAccess.WebProtection).ConfigureAwait(false);

                if (installed?.IsInstalled != true)
                {
                    _logger.LogWarning("Threat Protection update reported success but the product is not installed (IsInstalled={IsInstalled}). Keeping the degraded state.",
                                       installed?.IsInstalled);
                    return;
                }

                // The expected version is the one captured with the failure, then
                // MinimumAgentVersion. When neither parses, expected is null and only the
                // installed check applies.
                var expected = Version.TryParse(expectedVersion, out var v)
                    ? v
                    : Version.TryParse(_settingsManager.Settings?.ThreatProtection?.MinimumAgentVersion, out var min)
                        ? min
                        : null;

                // An installed version that does not parse also skips this check and counts as
                // recovered. Example: expected 4.2.0 with installed 4.1.9 keeps the degraded
                // state; installed 4.2.0 or 4.3 restores it.
                if (expected != null &&
                    Version.TryParse(installed.Version, out var actual) &&
                    actual < expected)
                {
                    _logger.LogWarning("Threat Protection update reported success but the installed version is still behind (Installed={InstalledVersion}; Expected={ExpectedVersion}). Keeping the degraded state.",
                                       installed.Version,
                                       expected);
                    return;
                }

                _logger.LogInformation("Threat Protection agent update confirmed (InstalledVersion={InstalledVersion}; ExpectedVersion={ExpectedVersion}). Restoring agent-dependent UI.",
                                       installed.Version,
                                       expected);
                SetAgentUpdateFailed(false, null, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to confirm the Threat Protection agent update; leaving the current compatibility state untouched.");
            }
        }

        /// <summary>
        /// Returns the first non-blank of three URLs: the registry record's, the one passed in, and
        /// the configured installer URL. The last may itself be null or blank, which the caller
        /// treats as no URL.
        /// </summary>
        private async Task<string> ResolveUpdateUrlAsync(string knownUrl)
        {
            try
            {
                var record = await _managedProductRegistry.GetInstallationStatusAsync(_productRegistryPath)
                                                          .ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(record?.UpdateDownloadUrl))
                {
                    return record.UpdateDownloadUrl;
                }
            }
            catch (Exception ex)
            {
                // A failed registry read falls through to the other two sources instead of ending
                // the retry.
                _logger.LogWarning(ex, "Could not read the persisted Threat Protection update URL; falling back to the URL captured with the failure.");
            }

            if (!string.IsNullOrWhiteSpace(knownUrl))
            {
                return knownUrl;
            }

            return _settingsManager.Settings?.Urls?.WebProtectionInstallerUrl;
        }

        /// <summary>
        /// Acts only on Threat Protection events whose status is Failed or Installed; other
        /// products, other statuses and unrelated actions return without any change.
        /// </summary>
        private void OnManagedProductStatusChanged(object sender, ProductStatusChangedEventArgs e)
        {
            if (e?.StatusInfo == null || e.StatusInfo.ProductAccess != ProductAccess.WebProtection)
            {
                return;
            }

            var status = e.StatusInfo;

            switch (status.Status)
            {
                case InstallationStatusType.Failed:
                    // A failed install, or any other action, leaves the degraded state alone.
                    if (status.CurrentAction != RequestAction.Update)
                    {
                        return;
                    }

                    _logger.LogWarning("Threat Protection agent update {Status} (ExitCode={ExitCode}; Version={Version}). Degrading agent-dependent UI.",
                                       status.Status,
                                       status.ExitCode,
                                       status.Version);

                    lock (_stateLock)
                    {
                        // Stored before the flag flips, so a retry that fails afterwards reports
                        // this code instead of the generic fallback.
                        _lastFailureExitCode = status.ExitCode;
                    }

                    // No URL is passed, so SetAgentUpdateFailed keeps any URL already captured;
                    // the expected version becomes the version carried by the event, which may be
                    // null.
                    SetAgentUpdateFailed(true, null, status.Version);
                    break;

                case InstallationStatusType.Installed:
                    // Both a successful update and a successful install count, since either
                    // replaces the agent.
                    if (status.CurrentAction != RequestAction.Update &&
                        status.CurrentAction != RequestAction.Install)
                    {
                        return;
                    }

                    // The installer's AlreadyInstalled no-op did not repair anything; keep the
                    // degraded state and let the user act on the reported error.
                    if (status.ExitCode == InstallerExitCode.AlreadyInstalled)
                    {
                        _logger.LogWarning("Threat Protection agent {Action} reported {Status} with AlreadyInstalled: the installer did nothing, so the degraded state is kept.",
                                           status.CurrentAction, status.Status);
                        lock (_stateLock)
                        {
                            _lastOperationWasNoOp = true;
                            // Keep a concrete exit code for the retry-failure guidance.
                            _lastFailureExitCode = InstallerExitCode.AlreadyInstalled;
                        }
                    }
                    else
                    {
                        // The update or install reached a terminal-success status: the agent is
                        // being repaired.
                        _logger.LogInformation("Threat Protection agent reached {Status} via {Action} (Version={Version}). Restoring agent-dependent UI.",
                                               status.Status,
                                               status.CurrentAction,
                                               status.Version);
                        // Clears the flag, the stored URL and the expected version; if the flag
                        // was set, false is persisted and StateChanged is raised.
                        SetAgentUpdateFailed(false, null, null);
                    }

                    break;
            }
        }

        /// <summary>
        /// Handles every degraded-state transition after construction. Fields change under the
        /// lock. Saving and StateChanged happen only when the flag actually flips, so repeated
        /// calls with the same value just refresh the URL and expected version.
        /// </summary>
        private void SetAgentUpdateFailed(bool isFailed, string updateDownloadUrl, string expectedAgentVersion)
        {
            bool hasChanged;

            lock (_stateLock)
            {
                hasChanged = _isAgentUpdateFailed != isFailed;
                _isAgentUpdateFailed = isFailed;

                if (isFailed)
                {
                    if (!string.IsNullOrWhiteSpace(updateDownloadUrl))
                    {
                        _updateDownloadUrl = updateDownloadUrl;
                    }

                    // Unlike the URL, the expected version is overwritten even with null, and
                    // ConfirmRecoveryAsync then falls back to MinimumAgentVersion.
                    _expectedAgentVersion = expectedAgentVersion;
                }
                else
                {
                    _updateDownloadUrl = null;
                    _expectedAgentVersion = null;
                }
            }

            if (!hasChanged)
            {
                return;
            }

            PersistAgentUpdateFailed();
            RaiseStateChanged();
        }

        /// <summary>
        /// Mirrors the in-memory flag into settings and saves only when the two differ. A missing
        /// ThreatProtection section skips the save. A save error is logged and the in-memory flag
        /// keeps its new value.
        /// </summary>
        private void PersistAgentUpdateFailed()
        {
            try
            {
                var threatProtection = _settingsManager.Settings?.ThreatProtection;
                if (threatProtection == null)
                {
                    return;
                }

                bool isFailed;
                // The lock is held from reading the flag through the save, so the compare and the
                // write both use the flag's value at that moment.
                lock (_stateLock)
                {
                    isFailed = _isAgentUpdateFailed;

                    if (threatProtection.AgentUpdateFailed == isFailed)
                    {
                        return;
                    }

                    threatProtection.AgentUpdateFailed = isFailed;
                    _settingsManager.Save(false);
                }

                _logger.LogInformation("Persisted Threat Protection AgentUpdateFailed = {IsFailed}.", isFailed);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist the Threat Protection AgentUpdateFailed flag.");
            }
        }

        /// <summary>
        /// Logs an observed mismatch (below-minimum agent with no failed update on record), persists
        /// it, and reports telemetry once per record when the record was written by an earlier run.
        /// The record is stored under the lock; the I/O runs outside the lock.
        /// </summary>
        private void RecordAgentMismatch(string installedVersion, string minimumVersion, bool hadPendingUpdate)
        {
            // Example: installed "4.1.7" and minimum "4.2.0" give the record "4.1.7|4.2.0". The
            // same pair seen in a later run matches the stored record, which keeps its first-seen
            // instant.
            var versions = $"{installedVersion}|{minimumVersion}";
            bool shouldReportDetection;
            DateTime? firstSeenOn;

            // Across runs: the first run to see a pair writes a new record and reports nothing.
            // The next run loads it as previous-session, the pair matches, and the detected event
            // is sent once. Later runs find it already reported and stay quiet.
            lock (_stateLock)
            {
                // Compared case-insensitively; any difference in either version makes a new record
                // and resets its age and reported mark.
                var isNewlyRecorded = !string.Equals(_observedMismatchVersions, versions, StringComparison.OrdinalIgnoreCase);
                _observedMismatchVersions = versions;
                _observedMismatchHadPendingUpdate = hadPendingUpdate;

                if (isNewlyRecorded)
                {
                    // A record this class writes itself this session is session-new.
                    _isMismatchFromPreviousSession = false;
                    _observedMismatchFirstSeenOn = DateTime.UtcNow;
                    _isMismatchDetectionReported = false;
                }

                firstSeenOn = _observedMismatchFirstSeenOn;

                // Only a record from an earlier run that was not reported yet is reported.
                shouldReportDetection = _isMismatchFromPreviousSession && !_isMismatchDetectionReported;

                if (shouldReportDetection)
                {
                    // Marked as reported before the telemetry call and saved before it too, so a
                    // telemetry error does not cause the event to be sent again in a later run.
                    _isMismatchDetectionReported = true;
                }
            }

            _logger.LogWarning("Installed Threat Protection agent {InstalledVersion} is below the {MinimumVersion} this build requires, with no failed agent update on record (UpdateQueued={UpdateQueued}). Agent-dependent UI stays enabled and will fail against the installed agent.",
                               installedVersion,
                               minimumVersion,
                               hadPendingUpdate);

            // Saves the record, the pending flag, the first-seen instant and the reported mark
            // together; this happens before telemetry so the reported mark is stored either way.
            PersistObservedMismatchVersions();

            if (shouldReportDetection)
            {
                ReportAgentMismatchDetected(installedVersion, minimumVersion, hadPendingUpdate, firstSeenOn);
            }
        }

        /// <summary>
        /// Tags carry the installed and minimum versions, the record's age in days and whether an
        /// update was queued; a telemetry exception is logged as a warning and not rethrown.
        /// </summary>
        private void ReportAgentMismatchDetected(string installedVersion,
                                                 string minimumVersion,
                                                 bool hadPendingUpdate,
                                                 DateTime? firstSeenOn)
        {
            var tags = new List<KeyValuePair<string, string>>
            {
                new("module", "threat_protection_agent"),
                new("threat_protection_version", installedVersion),
                new("threat_protection_min_version", minimumVersion),
                new("threat_protection_days_stuck", DescribeDaysStuck(firstSeenOn)),
                new("threat_protection_update_queued", hadPendingUpdate.ToString()),
                new("record_source", MismatchTriggerStartupCheck),
            };

            try
            {
                _telemetryService.RecordMessage(
                    $"Threat Protection agent {installedVersion} is below the required minimum of {minimumVersion} and has not been updated",
                    tags,
                    null,
                    TelemetryLevel.Warning,
                    new[] { AgentMismatchDetectedFingerprint });
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to report the detected Threat Protection agent mismatch to telemetry. {Error}", ex.Message);
            }
        }

        /// <summary>
        /// Returns the record's age in whole UTC days since it was first seen. A record with no
        /// known first-seen instant reports "unknown".
        /// </summary>
        private string DescribeDaysStuck(DateTime? firstSeenOn)
        {
            if (firstSeenOn == null)
            {
                return UnknownTagValue;
            }

            // TotalDays is truncated toward zero, so 2.9 days gives 2; a first-seen instant in the
            // future gives a negative count that Math.Max turns into 0.
            var daysStuck = (int)(DateTime.UtcNow - firstSeenOn.Value).TotalDays;

            // Invariant culture keeps the tag a plain integer whatever the machine's locale.
            return Math.Max(0, daysStuck).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Drops the observed-mismatch record once the installed agent reports a version that meets
        /// MinimumAgentVersion, reporting the mismatch_resolved event when the record was written
        /// by an earlier run. A record observed this session is cleared silently. The record is a
        /// string "RecordedInstalledVersion|RecordedMinimumVersion". The I/O runs outside the lock.
        /// </summary>
        private void ReportAgentMismatchResolved(string newVersion)
        {
            string recordedVersions;

            // The record is copied under the lock, and the lock is released before the version
            // checks.
            lock (_stateLock)
            {
                if (string.IsNullOrEmpty(_observedMismatchVersions))
                {
                    return;
                }

                recordedVersions = _observedMismatchVersions;
            }

            // The current minimum from settings is used, not the minimum stored in the record.
            // Example: record "4.1.7|4.2.0" with installed 4.2.3 stays open if the minimum has
            // since become 4.3.
            var minimumAgentVersion = _settingsManager.Settings?.ThreatProtection?.MinimumAgentVersion;

            var hasNewVersion = Version.TryParse(newVersion, out var newVersionValue);
            var hasMinimumVersion = Version.TryParse(minimumAgentVersion, out var minimumValue);

            // When either version fails to parse, the else branch keeps the record.
            if (hasNewVersion && hasMinimumVersion && newVersionValue >= minimumValue)
            {
                bool hadPendingUpdate;
                bool isFromPreviousSession;
                DateTime? firstSeenOn;

                lock (_stateLock)
                {
                    // A concurrent recording of a different record swaps the value; only the record
                    // read above may be resolved.
                    if (!string.Equals(_observedMismatchVersions, recordedVersions, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // The values needed for telemetry are copied before the record fields are
                    // reset.
                    hadPendingUpdate = _observedMismatchHadPendingUpdate;
                    isFromPreviousSession = _isMismatchFromPreviousSession;
                    firstSeenOn = _observedMismatchFirstSeenOn;

                    _observedMismatchVersions = null;
                    _observedMismatchHadPendingUpdate = false;
                    _isMismatchFromPreviousSession = false;
                    _observedMismatchFirstSeenOn = null;
                    _isMismatchDetectionReported = false;
                }

                // The cleared record is saved before any telemetry, for records from this session
                // and from earlier runs alike.
                PersistObservedMismatchVersions();

                if (!isFromPreviousSession)
                {
                    _logger.LogDebug("Threat Protection agent mismatch {Versions} was resolved in the same session it was recorded (Version={NewVersion}). Cleared without reporting.",
                                     recordedVersions,
                                     newVersion);
                    return;
                }

                // Example: "4.1.7|4.2.0" yields previous version 4.1.7 and previous minimum 4.2.0;
                // a record without '|' leaves the previous minimum as unknown.
                var recordedParts = recordedVersions.Split('|');
                var recordedInstalledVersion = recordedParts[0];
                var recordedMinimumVersion = recordedParts.Length > 1 ? recordedParts[1] : UnknownTagValue;

                // Carries the current and the recorded versions side by side, so the event shows
                // which version the agent moved from and which minimum applied then.
                var tags = new List<KeyValuePair<string, string>>
                {
                    new("module", "threat_protection_agent"),
                    new("threat_protection_version", newVersion),
                    new("threat_protection_min_version", minimumValue.ToString()),
                    new("threat_protection_prev_version", recordedInstalledVersion),
                    new("threat_protection_prev_min_ver", recordedMinimumVersion),
                    new("threat_protection_days_stuck", DescribeDaysStuck(firstSeenOn)),
                    new("threat_protection_update_queued", hadPendingUpdate.ToString()),
                    new("record_source", MismatchTriggerStartupCheck),
                };

                try
                {
                    _telemetryService.RecordMessage(
                        $"Threat Protection agent updated from {recordedInstalledVersion} to {newVersion} (was below the required minimum of {recordedMinimumVersion})",
                        tags,
                        null,
                        TelemetryLevel.Info,
                        new[] { AgentMismatchResolvedFingerprint });
                }
                catch (Exception ex)
                {
                    // The record is already cleared, so a telemetry error here is not retried in a
                    // later run.
                    _logger.LogWarning("Failed to report the resolved Threat Protection agent mismatch to telemetry. {Error}", ex.Message);
                }
            }
            else
            {
                _logger.LogDebug("Threat Protection agent mismatch {Versions} is not resolved yet (Version={NewVersion}; MinimumVersion={MinimumVersion}). Keeping the record.",
                                 recordedVersions,
                                 newVersion,
                                 minimumAgentVersion);
            }
        }

        /// <summary>
        /// Writes all four record fields together and saves only when at least one differs from
        /// settings; a call with nothing changed does not save.
        /// </summary>
        private void PersistObservedMismatchVersions()
        {
            try
            {
                var threatProtection = _settingsManager.Settings?.ThreatProtection;
                if (threatProtection == null)
                {
                    return;
                }

                lock (_stateLock)
                {
                    if (threatProtection.ObservedIncompatibleAgentVersions == _observedMismatchVersions &&
                        threatProtection.ObservedMismatchHadPendingUpdate == _observedMismatchHadPendingUpdate &&
                        threatProtection.ObservedMismatchFirstSeenOn == _observedMismatchFirstSeenOn &&
                        threatProtection.ObservedMismatchDetectionReported == _isMismatchDetectionReported)
                    {
                        return;
                    }

                    threatProtection.ObservedIncompatibleAgentVersions = _observedMismatchVersions;
                    threatProtection.ObservedMismatchHadPendingUpdate = _observedMismatchHadPendingUpdate;
                    threatProtection.ObservedMismatchFirstSeenOn = _observedMismatchFirstSeenOn;
                    threatProtection.ObservedMismatchDetectionReported = _isMismatchDetectionReported;
                    _settingsManager.Save(false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist the Threat Protection observed-mismatch record.");
            }
        }

        /// <summary>
        /// A throwing handler is logged instead of breaking the transition or retry that raised the
        /// event. Because multicast delegates stop at the first exception, later subscribers then
        /// miss that notification.
        /// </summary>
        private void RaiseStateChanged()
        {
            try
            {
                StateChanged?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "A Threat Protection compatibility state consumer threw. ExpectedAgentVersion={ExpectedVersion}",
                                 _expectedAgentVersion);
            }
        }

        /// <summary>
        /// Takes the stored exit code if one is set, otherwise the fallback (Failed unless the
        /// caller passes another), and clears the stored code. Example: after a no-op the result is
        /// AlreadyInstalled; with nothing stored, an exception path yields Unknown.
        /// </summary>
        private void RaiseRetryFailed(InstallerExitCode fallbackExitCode = InstallerExitCode.Failed)
        {
            InstallerExitCode exitCode;
            lock (_stateLock)
            {
                exitCode = _lastFailureExitCode ?? fallbackExitCode;
                _lastFailureExitCode = null;
            }

            _logger.LogWarning("Threat Protection agent update retry failed with {ExitCode}.", exitCode);

            try
            {
                RetryFailed?.Invoke(exitCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "A Threat Protection retry-failure consumer threw.");
            }
        }
    }
}
