/*
 * Keeps the client's picture of the threat protection agent in step with the agent and exposes the
 * user operations on it. Every change goes through ThreatProtectionService first: exclusion,
 * quarantine, threat and scheduled-scan methods await the agent and touch the bound collections on
 * the display thread only when the call succeeds. Agent events push detections, scan counts and
 * history or quarantine clear notices into the same collections. When the agent reports Running or
 * NoFeaturesEnabled, settings and every list are reloaded in parallel under a 30-second limit. The
 * constructor builds the fixed setting dictionaries, subscribes to events and starts a loop that
 * raises DayChanged after each local midnight until Dispose cancels it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

using Serilog.Events;

using MELVINIX.Assets;
using MELVINIX.Common;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Extensions;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Enums;
using MELVINIX.Core.Extensions;
using MELVINIX.Core.Model;
using MELVINIX.Core.Modules.ThreatProtection.Models;
using MELVINIX.Core.Modules.ThreatProtection.Service;
using MELVINIX.Services.Dialogs.Dtos;
using MELVINIX.Telemetry.Constants;
using MELVINIX.ThreatProtection;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Interfaces;
using MELVINIX.ThreatProtection.Model;
using MELVINIX.ThreatProtection.Results;

using CyviNor.Enums;
using CyviNor.Helpers;
using CyviNor.Model;
using CyviNor.Services;
using CyviNor.Settings;

using Microsoft.Extensions.Logging;
using ScanType = MELVINIX.Core.Modules.ThreatProtection.Models.ScanType;

using Prism.Events;

using UILib.Extensions;
using UILib.Utils;

using VpnSDK;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Interfaces;


namespace CyviNor.Services
{
    /// <summary>
    /// Every add, remove or clear on the bound collections is sent through
    /// UIHelper.RunOnDisplayThread or RunOnDisplayThreadAsync, so the agent calls can run on any
    /// thread while list changes happen on the display thread.
    /// </summary>
    public class WebProtectionService : IDisposable
    {
        #region Private Fields
        /// <summary>
        /// Only a log label: ClearThreats writes it when a null kind array means every kind is
        /// cleared, and it is never sent to the agent.
        /// </summary>
        private const string All = "All";
        /// <summary>
        /// A period of one day and a ten-second pad make the daily loop wake ten seconds after each
        /// local midnight.
        /// </summary>
        private const int DailyRefreshPeriodDays = 1;
        private const int DailyRefreshDelaySeconds = 10;
        /// <summary>
        /// Upper bound for the parallel reload in OnAgentStatusChanged; SetBlockWebPagePathAsync is
        /// awaited before the timer starts and is not covered by it.
        /// </summary>
        private const int DataLoadTimeoutInSeconds = 30;

        /// <summary>
        /// Cancelled only by Dispose and never recreated; it ends the daily refresh loop and is
        /// also handed to the RemoveRange call in OnHistoryCleared.
        /// </summary>
        private readonly CancellationTokenSource _ctsServiceDispose;
        private readonly ThreatProtectionService _threatProtectionService;
        private readonly ThreatProtectionNotificationService _notificationService;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly IEventAggregator _aggregator;
        private readonly UserAccountService _userAccountService;
        private readonly LicenseSyncService _licenseSyncService;
        private readonly ISDKInternal _sdk;
        private readonly AppSettingsManager _settingsManager;
        private readonly MELVINIX.Core.Services.BetaFeedbackService _betaFeedbackService;
        private readonly MELVINIX.Telemetry.Interfaces.ITelemetryService _telemetryService;
        private readonly UrlScanErrorAggregator _urlScanErrorAggregator;
        private readonly ErrorActivityAggregator _errorActivityAggregator;
        private readonly SpotlightNavigatorService _spotlightNavigatorService;
        /// <summary>
        /// Both ints are 0/1 flags switched with Interlocked: _isInvalidJWTReported limits the
        /// InvalidJWT telemetry event to one per signed-in session, and _spotlightLaunched lets the
        /// spotlight launch once unless the launch throws.
        /// </summary>
        private int _isInvalidJWTReported;
        private int _spotlightLaunched;
        /// <summary>
        /// Validity handed to LicenseSyncService in the constructor; the sync interval passed to
        /// LicenseSyncService.Start is one hour shorter.
        /// </summary>
        private readonly TimeSpan _licenseValidDuration = TimeSpan.FromHours(24);
        private readonly TimeSpan _licenseSyncInterval = TimeSpan.FromHours(23);
        /// <summary>
        /// Starts true and nothing in this class changes it, so OnAgentStatusChanged starts beta
        /// feedback after every reload that finishes within the timeout.
        /// </summary>
        private bool _isBeta = true;
        #endregion

        #region Public Events
        /// <summary>
        /// DayChanged comes from the daily loop, DailyScanCountsUpdated carries today's counts from
        /// each scan report, and ScanActivityUpdated and SystemScanFeatureStatusChanged relay the
        /// agent's events unchanged.
        /// </summary>
        public event Action? DayChanged;
        public event Action<ScanResult[]>? DailyScanCountsUpdated;
        public event Action<ScanActivity>? ScanActivityUpdated;
        public event Action<bool>? SystemScanFeatureStatusChanged;
        #endregion

        #region Public Properties
        /// <summary>
        /// The dictionaries are read-only, but their ThreatProtectionSetting values are mutable
        /// objects: RefreshConfiguration writes IsEnabled on them in place after each configuration
        /// load, so a binding to a value sees the change without the dictionary being replaced.
        /// </summary>
        public ReadOnlyDictionary<ThreatProtectionSettingsType, ThreatProtectionSetting> WebProtectionSettings { get; }

        public ReadOnlyDictionary<ThreatProtectionSettingsType, ThreatProtectionSetting> DeviceProtectionSettings { get; }

        public ReadOnlyDictionary<ThreatProtectionSettingsType, ThreatProtectionSetting> ProcessMonitoringSettings { get; }
        /// <summary>
        /// Holds the same instances as DeviceProtectionSettings[ActiveProtection] and the three
        /// ProcessMonitoringSettings values, in that order, so it follows their IsEnabled with no
        /// separate update.
        /// </summary>
        public IReadOnlyList<ThreatProtectionSetting> RealTimeProtectionSettings { get; }

        /// <summary>
        /// Reloads clear and refill this instance instead of assigning a new one, so anything bound
        /// to it keeps receiving change notifications.
        /// </summary>
        public ObservableCollection<ScheduledScanItem> ScheduledScans { get; private set; } = new ObservableCollection<ScheduledScanItem>();

        /// <summary>
        /// Gets the currently active protections.
        /// Protections are represented using flags and can include combinations of:
        /// - None
        /// - AdBlocking
        /// - SuspiciousLinkBlocking
        /// - ActiveProtection
        /// - AdvancedActiveProtection
        /// - NetworkTrafficBlocking
        /// - AntiExploit
        /// - AntiRansomware
        /// </summary>
        public ThreatProtectionSettingsType CurrentProtections
        {
            get
            {
                // Only WebProtectionSettings is folded in. Example: with AdBlocking and
                // NetworkTrafficBlocking on and IncognitoMode on, the result is AdBlocking |
                // NetworkTrafficBlocking, whatever the device or process-monitoring settings say.
                var currentProtections = ThreatProtectionSettingsType.None;

                foreach (var setting in WebProtectionSettings)
                {
                    // The constructor's web dictionary holds AdBlocking, SuspiciousLinkBlocking,
                    // NetworkTrafficBlocking and IncognitoMode, so of these three checks only
                    // IncognitoMode ever matches; it is a privacy switch, not a protection flag.
                    if (setting.Key == ThreatProtectionSettingsType.None
                        || setting.Key == ThreatProtectionSettingsType.IncognitoMode
                        || setting.Key == ThreatProtectionSettingsType.WebProtection)
                    {
                        continue;
                    }

                    if (setting.Value.IsEnabled)
                    {
                        currentProtections |= setting.Key;
                    }
                }

                return currentProtections;
            }
        }

        /// <summary>
        /// Bound collections read by the UI; they are filled by the Load methods on reload, by the
        /// agent's detection and clear events, and by the operations in this class after the agent
        /// confirms each change.
        /// </summary>
        internal ConcurrentSmartCollection<IThreat> Threats { get; private set; } = new ();
        internal ConcurrentSmartCollection<FileQuarantine> QuarantinedFiles { get; private set; } = new ();
        internal ConcurrentSmartCollection<ExclusionItemEx> ExcludedThreats { get; private set; } = new ();
        internal ConcurrentSmartCollection<ScanHistoryRecord> ScanHistory { get; private set; } = new ();

        /// <summary>
        /// Fixed at four entries (Adware, File, Url, Network) created in the constructor; both
        /// UpdateSummary overloads load counts into these existing objects and ignore any other
        /// kind, so bindings to the values stay valid.
        /// </summary>
        internal Dictionary<Tpservices.ObjectKind, ScanResult> ScanSummary { get;private set;}
        internal Tpservices.ScanSummary ScanReport { get; set; }
        internal Tpservices.ScheduledScanInfo ScheduledScanInfo { get; private set; }
        internal Tpservices.ScheduledScanList ScheduledScanInfoList { get; private set; }
        /// <summary>
        /// Both carry Kind System and are written only by OnProtectionBlockedCountsReceived.
        /// </summary>
        internal ScanResult DeviceProtectionSummary { get;} = new ScanResult { Kind = Tpservices.ObjectKind.System };
        internal ScanResult ActiveProtectionSummary { get;} = new ScanResult { Kind = Tpservices.ObjectKind.System };
        /// <summary>
        /// Last status received from AgentStatusChanged; assigned on the thread that raised the
        /// event.
        /// </summary>
        internal AgentServiceStatus AgentStatus { get; set; }
        internal bool IsSystemScanFeatureActive => _threatProtectionService.IsSystemScanFeatureActive;
        #endregion

        #region Constructors
        /// <summary>
        /// Stores the collaborators, gives LicenseSyncService a 24-hour validity and
        /// GetWebProtectionJwtToken as its token source, builds the setting dictionaries, and only
        /// then subscribes to events and starts the daily loop, because handlers such as
        /// OnThreatDetected read the settings through IsEnabled.
        /// </summary>
        public WebProtectionService(
            ThreatProtectionService threatProtectionService,
            ILoggerProvider loggerProvider,
            IEventAggregator aggregator,
            UserAccountService userAccountService,
            LicenseSyncService licenseSyncService,
            ISDKInternal sdk,
            ThreatProtectionNotificationService threatProtectionNotificationService,
            AppSettingsManager settingsManager,
            MELVINIX.Core.Services.BetaFeedbackService betaFeedbackService,
            MELVINIX.Telemetry.Interfaces.ITelemetryService telemetryService,
            UrlScanErrorAggregator urlScanErrorAggregator,
            ErrorActivityAggregator errorActivityAggregator,
            SpotlightNavigatorService spotlightNavigatorService)
        {
            Guard.Requires.NotNull(threatProtectionService, nameof(threatProtectionService));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(aggregator, nameof(aggregator));
            Guard.Requires.NotNull(userAccountService, nameof(userAccountService));
            Guard.Requires.NotNull(sdk, nameof(sdk));
            Guard.Requires.NotNull(licenseSyncService, nameof(licenseSyncService));
            Guard.Requires.NotNull(threatProtectionNotificationService, nameof(threatProtectionNotificationService));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
            Guard.Requires.NotNull(betaFeedbackService, nameof(betaFeedbackService));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
            Guard.Requires.NotNull(urlScanErrorAggregator, nameof(urlScanErrorAggregator));
            Guard.Requires.NotNull(errorActivityAggregator, nameof(errorActivityAggregator));

            Guard.Requires.NotNull(spotlightNavigatorService, nameof(spotlightNavigatorService));

            _aggregator = aggregator;
            _threatProtectionService = threatProtectionService;
            _logger = loggerProvider.CreateLogger(nameof(WebProtectionService));
            _userAccountService = userAccountService;
            _sdk = sdk;
            _notificationService = threatProtectionNotificationService;
            _settingsManager = settingsManager;
            _betaFeedbackService = betaFeedbackService;
            _telemetryService = telemetryService;
            _spotlightNavigatorService = spotlightNavigatorService;

            _licenseSyncService = licenseSyncService;

            _licenseSyncService.Validity = _licenseValidDuration;

            // A delegate rather than a value, so the token is read from settings or the signed-in
            // user each time the sync service asks for it.
            _licenseSyncService.WebProtectionJwtTokenProvider = GetWebProtectionJwtToken;

            // Holds one ScanResult per scan kind shown in the summary; other kinds arriving in
            // reports are dropped by UpdateSummary.
            ScanSummary = new Dictionary<Tpservices.ObjectKind, ScanResult>()
            {
                { Tpservices.ObjectKind.Adware, new ScanResult{ Kind = Tpservices.ObjectKind.Adware } },
                { Tpservices.ObjectKind.File, new ScanResult{ Kind =  Tpservices.ObjectKind.File} },
                { Tpservices.ObjectKind.Url, new ScanResult{ Kind = Tpservices.ObjectKind.Url} },
                { Tpservices.ObjectKind.Network, new ScanResult{ Kind = Tpservices.ObjectKind.Network} },
            };

            // Each setting keeps the state its constructor gives it until the first
            // GetConfigurationAsync load overwrites IsEnabled.
            var webSettings = new Dictionary<ThreatProtectionSettingsType, ThreatProtectionSetting>
            {
                [ThreatProtectionSettingsType.AdBlocking] = new (ThreatProtectionSettingsType.AdBlocking),
                [ThreatProtectionSettingsType.SuspiciousLinkBlocking] = new (ThreatProtectionSettingsType.SuspiciousLinkBlocking),
                [ThreatProtectionSettingsType.NetworkTrafficBlocking] = new (ThreatProtectionSettingsType.NetworkTrafficBlocking),
                [ThreatProtectionSettingsType.IncognitoMode] = new (ThreatProtectionSettingsType.IncognitoMode)
            };

            WebProtectionSettings = new ReadOnlyDictionary<ThreatProtectionSettingsType, ThreatProtectionSetting>(webSettings);

            var protectionSettings = new Dictionary<ThreatProtectionSettingsType, ThreatProtectionSetting>
            {
                [ThreatProtectionSettingsType.ActiveProtection] = new (ThreatProtectionSettingsType.ActiveProtection),
                [ThreatProtectionSettingsType.ScanOverBattery] = new (ThreatProtectionSettingsType.ScanOverBattery)
            };

            DeviceProtectionSettings = new ReadOnlyDictionary<ThreatProtectionSettingsType, ThreatProtectionSetting>(protectionSettings);

            var monitoringSettings = new Dictionary<ThreatProtectionSettingsType, ThreatProtectionSetting>
            {
                [ThreatProtectionSettingsType.AdvancedActiveProtection] = new (ThreatProtectionSettingsType.AdvancedActiveProtection),
                [ThreatProtectionSettingsType.AntiExploit] = new (ThreatProtectionSettingsType.AntiExploit),
                [ThreatProtectionSettingsType.AntiRansomware] = new (ThreatProtectionSettingsType.AntiRansomware)
            };

            ProcessMonitoringSettings = new ReadOnlyDictionary<ThreatProtectionSettingsType, ThreatProtectionSetting>(monitoringSettings);

            // Built from the local dictionaries, whose values are the same objects the read-only
            // wrappers expose.
            RealTimeProtectionSettings = new[] { protectionSettings[ThreatProtectionSettingsType.ActiveProtection] }
                .Concat(monitoringSettings.Values)
                .ToList();

            _ctsServiceDispose = new CancellationTokenSource();
            _urlScanErrorAggregator = urlScanErrorAggregator;
            _errorActivityAggregator = errorActivityAggregator;

            // Handlers are attached before the loop starts. StartDailyRefreshLoop is async void
            // and returns at its first await, so the constructor does not wait for midnight.
            SubscribeToEvents();

            StartDailyRefreshLoop();
        }
        #endregion

        #region IDisposable Methods
        /// <summary>
        /// Detaches handlers, cancels the token so the pending Task.Delay in the daily loop ends
        /// with TaskCanceledException, and disposes both error aggregators that the error handlers
        /// feed.
        /// </summary>
        public void Dispose()
        {
            if(_threatProtectionService == null)
            {
                return;
            }

            UnsubscribeFromEvents();
            _ctsServiceDispose.Cancel();

            _urlScanErrorAggregator.Dispose();
            _errorActivityAggregator.Dispose();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Excludes by report id; the agent answers with the kind and path it actually excluded,
        /// and those are what get added locally. A success with no ExcludedItems returns true and
        /// leaves ExcludedThreats unchanged, and ExclusionHelper.Contains keeps an entry that is
        /// already listed from being added twice.
        /// </summary>
        public async Task<bool> AddToAllowList(string reportId)
        {
            try
            {

                ActionResult<Tpservices.ExcludeReportIdResponse?> result = await this._threatProtectionService.ExcludeAsync(new[] { reportId });

                if(result is not null && result.IsSuccess && result.Data is not null)
                {
                    var response = result.Data;

                    if(response.ExcludedItems is null || response.ExcludedItems.Count is 0)
                    {
                        _logger.LogWarning("ExcludedItems field is null/empty.");
                        return result.IsSuccess;
                    }

                    UIHelper.RunOnDisplayThread(() =>
                    {
                        foreach (var item in response.ExcludedItems)
                        {
                            if (!ExclusionHelper.Contains(item.Kind, item.Path, ExcludedThreats))
                            {
                                ExcludedThreats.Add(new ExclusionItemEx(item.Path, item.Kind));
                            }
                        }
                    });
                }

                // Reached after a local update and also when the result was null, failed or had no
                // data; a null result yields false, a success without data yields true.
                return result?.IsSuccess ?? false;
            }
            catch(Exception ex)
            {
                _logger.LogWarning(ex, "Unable to add item to exclusion list.");
            }
            return false;
        }

        /// <summary>
        /// Excludes one URL or path of the given kind and adds it to ExcludedThreats when it is not
        /// already listed; an exception from the agent call is logged and reported as false.
        /// </summary>
        public async Task<bool> AddToAllowList(Tpservices.ObjectKind type, string url)
        {
            try
            {
                var result = await this._threatProtectionService.ExcludeAsync(type, url);
                if (result.IsSuccess)
                {
                    UIHelper.RunOnDisplayThread(() =>
                    {
                        if(!ExclusionHelper.Contains(type, url, ExcludedThreats))
                        {
                            ExcludedThreats.Add(new ExclusionItemEx(url, type));
                        }
                    });
                }
                return result.IsSuccess;
            }
            catch(Exception ex)
            {
                _logger.LogWarning(ex, "Unable to add item to exclusion list.");
            }
            return false;
        }

        /// <summary>
        /// QuarantinedFiles is emptied only after the agent confirms; on failure the local list
        /// stays as it is so it still matches what the agent holds.
        /// </summary>
        public async Task<bool> ClearQuarantineAsync()
        {
            try
            {
                var result = await this._threatProtectionService.ClearQuarantineAsync();

                if (result.IsSuccess)
                {
                    UIHelper.RunOnDisplayThread(() =>
                    {
                        QuarantinedFiles.Clear();
                    });
                }
                else
                {
                    _logger.LogWarning(
                        "Clear quarantine operation failed. Details: {Details}",
                        result.ErrorMessage ?? "Unknown");
                }
                return result.IsSuccess;
            }
            catch(Exception ex)
            {
                _logger.LogWarning(ex, "Unable to clear quarantine files.");
            }
            return false;
        }

        /// <summary>
        /// A null array means every kind: the agent receives null and the whole Threats list is
        /// cleared. Otherwise the same kinds go to the agent and only threats whose ObjectKind is
        /// in the array are removed; for example [Url, Adware] leaves File and Network threats in
        /// place. An empty array removes nothing locally.
        /// </summary>
        internal async Task<bool> ClearThreats(Tpservices.ObjectKind[] detectionTypes)
        {
            try
            {
                var removeAllThreats = detectionTypes == null;
                var threatType = removeAllThreats ? All : string.Join(",", detectionTypes);
                _logger.LogInformation("Clearing threats for type(s) : {Kind}", threatType );
                var result = await this._threatProtectionService.ClearDetectionListAsync(
                    removeAllThreats ? null: detectionTypes);

                if (result.IsSuccess)
                {
                    UIHelper.RunOnDisplayThread(() =>
                    {
                        if (removeAllThreats)
                        {
                            Threats.Clear();
                        }
                        else
                        {
                            // Materialized with ToList before RemoveRange so the removal does not
                            // enumerate the collection it is changing.
                            var threatsToRemove = Threats.Where(threat => detectionTypes.Contains(threat.ObjectKind)).ToList();

                            if (threatsToRemove.Count == 0)
                            {
                                _logger.LogInformation("No threats to clear for type : {Kind}", threatType);
                            }
                            else
                            {
                                Threats.RemoveRange(threatsToRemove);
                            }
                        }
                    });
                }
                return result.IsSuccess;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to clear threats list.");
            }
            return false;
        }

        /// <summary>
        /// Deletes on the agent by the record's Id, then removes this same instance from
        /// QuarantinedFiles.
        /// </summary>
        public async Task<bool> DeleteQuarantineFile(FileQuarantine quarantineFile)
        {
            try
            {
                var result = await this._threatProtectionService.DeleteQuarantineAsync(quarantineFile.Id);

                if (result.IsSuccess)
                {
                    UIHelper.RunOnDisplayThread(() =>
                    {
                        QuarantinedFiles.Remove(quarantineFile);
                    });
                }
                return result.IsSuccess;
            }
            catch(Exception ex)
            {
                _logger.LogWarning(ex, "Unable to delete quarantine file.");
            }
            return false;
        }

        /// <summary>
        /// The agent may hold several entries that resolve to one source path, so each is removed
        /// separately and the local list changes only when every removal succeeded. Example: two
        /// agent entries for one source with one failed removal keep all local rows and return
        /// false. An empty target list counts as success and still removes the local rows.
        /// </summary>
        public async Task<bool> RemoveFromExclusion(ExclusionItemEx exclusion)
        {
            var targets = await GetExclusionRemovalTargets(exclusion);
            var allSucceeded = true;

            foreach (var target in targets)
            {
                if (!await RemoveSingleExclusion(target.Type, target.Source))
                {
                    allSucceeded = false;
                }
            }

            if (allSucceeded)
            {
                // The matching rows are collected on the calling thread and removed on the display
                // thread; every local row ExclusionHelper.IsSameSource matches is dropped.
                var duplicates = ExcludedThreats
                    .Where(item => ExclusionHelper.IsSameSource(item, exclusion))
                    .ToList();

                UIHelper.RunOnDisplayThread(() =>
                {
                    foreach (var duplicate in duplicates)
                    {
                        ExcludedThreats.Remove(duplicate);
                    }
                });
            }

            return allSucceeded;
        }

        /// <summary>
        /// Returns the kind of exclusion that now allows the file: FileSha256 when the hash
        /// exclusion succeeded, otherwise File, even if some or all path exclusions failed. Null
        /// means nothing was restored: no id, no cached entry with that id, every restore failed,
        /// or an exception was thrown.
        /// </summary>
        public async Task<Tpservices.ObjectKind?> RestoreQuarantineFile(
            FileQuarantine quarantineFile,
            bool overwriteIfExists = true,
            bool deleteAfterRestore = true)
        {
            try
            {
                if (string.IsNullOrEmpty(quarantineFile.Id))
                {
                    _logger.LogWarning("Unable to restore quarantine file: the record carries no quarantine id.");
                    return null;
                }

                // The client can hold duplicate rows for the same file (it records both an on-access and an
                // on-demand detection for one quarantine entry). QuarantinedFiles caches the agent's distinct
                // quarantine list, so filtering it by id gives the unique set of entries to restore. Asking the
                // agent to restore the same id twice would fail the second time, because the first call already
                // moved the file out of quarantine.
                var filesToRestore = QuarantinedFiles
                    .Where(quarantine => string.Equals(quarantine.Id, quarantineFile.Id, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Only entries the agent actually restored go on to exclusion and removal; a
                // failed restore keeps its row in QuarantinedFiles.
                var restoredFiles = new List<FileQuarantine>();

                // This method also runs for restore commands invoked from row-level buttons and outside
                // the live list collection context, so do not enumerate Items here.
                foreach (var file in filesToRestore)
                {
                    try
                    {
                        // Each restore is wrapped on its own, so one failing entry is logged and
                        // the rest are still attempted.
                        var restoreResult = await _threatProtectionService.RestoreQuarantineAsync(
                            file.Id,
                            overwriteIfExists,
                            deleteAfterRestore,
                            restorePath: "",
                            exclude: true);

                        if (restoreResult.IsSuccess)
                        {
                            restoredFiles.Add(file);
                        }
                    }
                    catch
                    {
                        _logger.LogWarning("Unable to restore quarantine file.");
                    }
                }

                if (restoredFiles.Count == 0)
                {
                    return null;
                }

                // The sha256 exclusion is attempted first - it handles renamed copies of the file - and
                // the source-path exclusion is applied only when that attempt fails.
                var hasShaInfo = !string.IsNullOrEmpty(quarantineFile.Sha256Hash);
                // Example: a record with a hash gets one FileSha256 exclusion in ExclusionHelper's
                // hash format. Without a hash, hashExclusionResult stays null and hashSucceeded is
                // false, so the per-path branch below runs.
                var hashSource = hasShaInfo ? ExclusionHelper.ToHashExclusionFormat(quarantineFile) : null;

                var hashExclusionResult = hasShaInfo
                    ? await this._threatProtectionService.ExcludeAsync(Tpservices.ObjectKind.FileSha256, hashSource)
                    : null;

                var hashSucceeded = hashExclusionResult?.IsSuccess ?? false;

                // The agent may record one row per source for the same restored file (on-access and
                // on-demand detections). Exclude each distinct source path once rather than per row, so a
                // failing path is not retried for every duplicate and a successful one is not re-issued.
                var pathExclusionSuccess = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                if (!hashSucceeded)
                {
                    foreach (var restored in restoredFiles)
                    {
                        // Example: two restored rows whose Source differs only in letter case
                        // issue one File exclusion; the second row finds the stored result and
                        // skips the call.
                        if (pathExclusionSuccess.ContainsKey(restored.Source))
                        {
                            continue;
                        }

                        var pathResult = await this._threatProtectionService.ExcludeAsync(
                            Tpservices.ObjectKind.File,
                            restored.Source);

                        pathExclusionSuccess[restored.Source] = pathResult.IsSuccess;
                    }
                }

                UIHelper.RunOnDisplayThread(() =>
                {
                    // When the caller keeps the quarantine copy, the restored rows stay listed.
                    if (deleteAfterRestore)
                    {
                        QuarantinedFiles.RemoveRange(restoredFiles);
                    }

                    // Gather the exclusions to add and commit them in a single batch below, so the bound
                    // ExcludedThreats collection is updated once. An item already excluded is skipped.
                    var pendingAdds = new List<ExclusionItemEx>();

                    if (hashSucceeded)
                    {
                        AddExclusionIfMissing(Tpservices.ObjectKind.FileSha256, ExclusionHelper.ToHashExclusionFormat(quarantineFile), pendingAdds);
                    }
                    else
                    {
                        foreach (var restored in restoredFiles)
                        {
                            // Only sources the agent confirmed are queued, so a path the agent
                            // rejected is not shown as excluded.
                            if (pathExclusionSuccess.TryGetValue(restored.Source, out var success) && success)
                            {
                                AddExclusionIfMissing(Tpservices.ObjectKind.File, restored.Source, pendingAdds);
                            }
                        }
                    }

                    if (pendingAdds.Count > 0)
                    {
                        ExcludedThreats.AddRange(pendingAdds);
                    }
                });

                return hashSucceeded ? Tpservices.ObjectKind.FileSha256 : Tpservices.ObjectKind.File;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to restore quarantine file.");
            }

            return null;
        }

        /// <summary>
        /// Sends the whole schedule built by BuildScheduledScanRequest, then inserts or replaces
        /// the local row by Id, so saving an edited scan with an existing Id replaces its row in
        /// place instead of adding a second one. The request is built before the try, so an
        /// exception while building it reaches the caller.
        /// </summary>
        public async Task<bool> ScheduleScansAsync(ScheduledScanItem scanItem)
        {
            var request = BuildScheduledScanRequest(scanItem);
            try
            {
                var result = await _threatProtectionService.ScheduleScansAsync(request);
                if (!result.IsSuccess)
                {
                    _logger.LogWarning("Failed to schedule scan {ScanId}. Error - {Error}", scanItem.Id, result.ErrorMessage);
                    return false;
                }

                UIHelper.RunOnDisplayThread(() =>
                {
                    var existingIndex = -1;
                    for (int i = 0; i < ScheduledScans.Count; i++)
                    {
                        if (ScheduledScans[i].Id == scanItem.Id)
                        {
                            existingIndex = i;
                            break;
                        }
                    }

                    if (existingIndex != -1)
                    {
                        ScheduledScans[existingIndex] = scanItem;
                    }
                    else
                    {
                        ScheduledScans.Add(scanItem);
                    }
                });

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while scheduling scan {ScanId}", scanItem.Id);
                return false;
            }
        }

        /// <summary>
        /// A null item or empty Id returns false without an agent call; the agent removes by
        /// schedule name, which is the item's Id, and the passed instance is then removed from
        /// ScheduledScans.
        /// </summary>
        public async Task<bool> RemoveScheduleScansAsync(ScheduledScanItem scan)
        {
            if (scan == null || string.IsNullOrEmpty(scan.Id))
            {
                return false;
            }

            try
            {
                Tpservices.ScheduledScanId id = new Tpservices.ScheduledScanId()
                {
                    Name = scan.Id
                };

                var result = await _threatProtectionService.RemoveScheduledScanAsync(id);
                if (!result.IsSuccess)
                {
                    _logger.LogWarning(
                        "Failed to remove scheduled scan {ScanId}. Error - {Error}",
                        scan.Id,
                        result.ErrorMessage);
                    return false;
                }

                UIHelper.RunOnDisplayThread(() =>
                {
                    ScheduledScans.Remove(scan);
                });

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while removing scheduled scan {ScanId}", scan.Id);
                return false;
            }
        }

        #region New scheduled scan info APIs

        /// <summary>
        /// Refreshes the current and last run info first, then the schedule list;
        /// ResolveScheduledFolderPath reads both.
        /// </summary>
        internal async Task RefreshScheduledScanInfoAsync(CancellationToken token = default)
        {
            await LoadScheduledScanInfo(token);
            await LoadScheduledScans(token);
        }

        /// <summary>
        /// Refreshes only the current and last run info and leaves the schedule list as loaded.
        /// </summary>
        internal async Task RefreshScheduledScanRuntimeInfoAsync(CancellationToken token = default)
        {
            await LoadScheduledScanInfo(token);
        }

        /// <summary>
        /// Maps a scan id to the folder of the schedule that launched it. Current is checked before
        /// Last; a match needs the instance's ScanId to equal scanId ignoring case and its
        /// scheduler name to equal a schedule Id with a non-empty FolderPath. Example: with no
        /// matching instance and schedules Quick plus one Folder scan of D:\data, the fallback
        /// returns D:\data; with two Folder schedules it returns null.
        /// </summary>
        internal string? ResolveScheduledFolderPath(string? scanId)
        {
            var schedules = ScheduledScans;
            if (schedules is null || schedules.Count is 0)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(scanId))
            {
                var info = ScheduledScanInfo;
                var instances = new[] { info?.Current, info?.Last };

                foreach (var instance in instances)
                {
                    if (instance is null || string.IsNullOrEmpty(instance.ScanId))
                    {
                        continue;
                    }

                    if (!string.Equals(instance.ScanId, scanId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var schedulerName = instance.Id?.Name;

                    // Schedule Ids are compared with ==, so letter case matters here, unlike the
                    // ScanId comparison above.
                    var matchByScanId = schedules.FirstOrDefault(s => s.Id == schedulerName);

                    if (!string.IsNullOrEmpty(matchByScanId?.FolderPath))
                    {
                        return matchByScanId!.FolderPath;
                    }
                }
            }

            // Fallback: if there is exactly one Folder-scan schedule, assume it is the one being run.
            var folderSchedules = schedules.Where(s => s.Type == ScanType.Folder).ToList();

            return folderSchedules.Count == 1 ? folderSchedules[0].FolderPath : null;
        }

        /// <summary>
        /// An empty id returns false; otherwise the agent's result decides, and exceptions from the
        /// call are not caught here.
        /// </summary>
        internal async Task<bool> StopScanAsync(string scanId, CancellationToken token = default)
        {
            if(string.IsNullOrEmpty(scanId))
            {
                return false;
            }

            var result = await _threatProtectionService.ScanStopAsync(new Tpservices.ScanId { Id = scanId }, token);

            return result.IsSuccess;
        }

        /// <summary>
        /// Builds a new list on each call from ScanHistory plus the device-side threats: on-access
        /// quarantines, active-protection malware, and every ATC, exploit and ransomware detection.
        /// Web, adware and network detections are not included. The sort compares right to left, so
        /// later timestamps come first.
        /// </summary>
        internal IReadOnlyList<DeviceScanItem> GetDeviceProtectionFeed()
        {
            var items = new List<DeviceScanItem>();

            foreach (var record in ScanHistory)
            {
                items.Add(record.ToDeviceScanItem());
            }

            foreach (var quarantine in Threats.OfType<FileQuarantine>())
            {
                if (quarantine.IsOnAccessQuarantine)
                {
                    items.Add(quarantine.ToDeviceScanItem());
                }
            }

            foreach (var malware in Threats.OfType<FileMalware>())
            {
                if (malware.IsActiveProtection)
                {
                    items.Add(malware.ToDeviceScanItem());
                }
            }

            foreach (var detection in Threats.OfType<AtcDetection>())
            {
                items.Add(detection.ToDeviceScanItem());
            }

            foreach (var exploit in Threats.OfType<Exploit>())
            {
                items.Add(exploit.ToDeviceScanItem());
            }

            foreach (var ransomware in Threats.OfType<Ransomware>())
            {
                items.Add(ransomware.ToDeviceScanItem(_logger));
            }

            // Newest first
            items.Sort((left, right) => right.Timestamp.CompareTo(left.Timestamp));

            return items;
        }

        #endregion

        /// <summary>
        /// Sets Enabled on the passed item before the call so BuildScheduledScanRequest sends the
        /// new state, and puts the previous value back on failure or exception. The item is not
        /// looked up in ScheduledScans; the caller's instance is the one changed.
        /// </summary>
        public async Task<bool> SetScheduledScanEnabledAsync(ScheduledScanItem scan, bool enabled)
        {
            if (scan == null || string.IsNullOrEmpty(scan.Id))
            {
                return false;
            }

            var previous = scan.Enabled;
            scan.Enabled = enabled;

            try
            {
                var request = BuildScheduledScanRequest(scan);
                var result = await _threatProtectionService.ScheduleScansAsync(request);

                if (!result.IsSuccess)
                {
                    _logger.LogWarning(
                        "Failed to update enabled state for scheduled scan {ScanId}. Error - {Error}",
                        scan.Id,
                        result.ErrorMessage);

                    scan.Enabled = previous;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while updating enabled state for scheduled scan {ScanId}", scan.Id);
                scan.Enabled = previous;
                return false;
            }
        }

        /// <summary>
        /// This method retrieves whether the specified feature is enabled or not.
        /// </summary>
        /// <param name="settingType"></param>
        /// <returns>Returns true if the threat protection settings are enabled, otherwise false</returns>

        public bool IsEnabled(ThreatProtectionSettingsType settingType)
        {
            // A type held by none of the three dictionaries, such as WebProtection or None, reads
            // as disabled.
            return TryGetSetting(settingType, out var setting) && setting.IsEnabled;
        }

        /// <summary>
        /// The three dictionaries have no key in common, so at most one lookup finds a type and the
        /// search order does not affect the result; setting is null when false is returned.
        /// </summary>
        public bool TryGetSetting(ThreatProtectionSettingsType settingType, out ThreatProtectionSetting setting)
        {
            if (WebProtectionSettings.TryGetValue(settingType, out setting!))
            {
                return true;
            }

            if (DeviceProtectionSettings.TryGetValue(settingType, out setting!))
            {
                return true;
            }

            if (ProcessMonitoringSettings.TryGetValue(settingType, out setting!))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts the agent connection with the cache and diagnostics folders and the app's minimum
        /// log level, then starts periodic license sync when AutoRenewTPLicense is on. RenewLicense
        /// runs after the try even if Start threw; it checks IsInitialized itself and only logs
        /// when the service is not up.
        /// </summary>
        public void StartThreatProtectionService()
        {
            var dbFolder = ApplicationHelper.GetFolderPath(AppFolder.ProductCacheRoot);

            var logFolder = ApplicationHelper.GetFolderPath(AppFolder.Diagnostics);

            try
            {
                _threatProtectionService.AutoStartServiceIfNotRunning = true;

                var serilogLevel = MELVINIX.Core.AppBase.GetMinimumLogLevel();

                _threatProtectionService.Start(dbFolder, logFolder, serilogLevel);

                if (_settingsManager.Settings.AutoRenewTPLicense)
                {
                    _licenseSyncService.Start(true, true, _licenseSyncInterval);
                }
                else
                {
                    _logger.LogInformation("Threat protection license auto renewal service is disabled");
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while starting threat protection service");
            }

            RenewLicense(true);
        }

        /// <summary>
        /// Stores whether the user turned everything off: true only when no web flag is set and
        /// every real-time setting is disabled. Example: only AntiExploit on gives anyProtectionOn
        /// true and stores false. The setting is saved only when its value changes.
        /// </summary>
        public void NotifyUserProtectionToggleCompleted()
        {
            bool anyProtectionOn = CurrentProtections != ThreatProtectionSettingsType.None
                || RealTimeProtectionSettings.Any(s => s.IsEnabled);

            SetWasAllRealTimeProtectionOff(!anyProtectionOn);
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Builds a best-effort enhanced scan options scaffold using detection excludes.
        /// </summary>
        internal static Tpservices.ScannerConfig CreateDefaultScanOptions()
        {
            // Only ScanDelete is added to ActionsForInfected; every other option keeps the
            // ScannerConfig default. Every scheduled scan request built in this class uses these
            // options.
            var scanOptions = new Tpservices.ScannerConfig();
            scanOptions.ActionsForInfected.Add(Tpservices.ScanFileAction.ScanDelete); //By default enable the auto removal of threats
            return scanOptions;
        }

        #region Scheduled Scan
        /// <summary>
        /// Converts the item's local hour, minute and days with TimeHelper.ToUtcTimeOfDay;
        /// MapToScheduledScanItem converts the agent's values back with ToLocalTimeOfDay. Null Days
        /// becomes an empty array, which produces a schedule without days, and
        /// MapToScheduledScanItem skips such schedules on the next load.
        /// </summary>
        internal static Tpservices.ScheduledScan BuildScheduledScanRequest(ScheduledScanItem item)
        {
            var (scheduleTimeUtc, daysInUtc) = TimeHelper.ToUtcTimeOfDay(item.Hour, item.Minute, item.Days ?? Array.Empty<DayOfWeek>());

            var schedule = new Tpservices.ScanSchedule()
            {
                // ReSharper disable twice RedundantCast
                Hour = (uint)scheduleTimeUtc.Hour,
                Minute = (uint)scheduleTimeUtc.Minute,              
            };

            foreach (var day in daysInUtc)
            {
                schedule.Days.Add(MapDay(day));
            }

            var scanRequest = new Tpservices.ScanCreateRequest
            {
                Type = ScanKindMapper.MapClientScanTypeToAgentScanType(item.Type)
            };

            // Only Folder scans carry a path; a blank FolderPath sends the Folder type with no
            // paths.
            if (item.Type == MELVINIX.Core.Modules.ThreatProtection.Models.ScanType.Folder &&
                !string.IsNullOrWhiteSpace(item.FolderPath))
            {
                scanRequest.Paths.Add(item.FolderPath);
            }

            scanRequest.Options = CreateDefaultScanOptions();

            // Enabled travels with every request, which is how SetScheduledScanEnabledAsync
            // toggles a scan: by resending the whole schedule.
            return new Tpservices.ScheduledScan
            {
                Id = new Tpservices.ScheduledScanId { Name = item.Id },
                Scan = scanRequest,
                Schedule = schedule,
                Enabled = item.Enabled
            };
        }

        /// <summary>
        /// Agent day to .NET day; any value outside the seven named days maps to Sunday.
        /// </summary>
        private static DayOfWeek MapDay(Tpservices.ScheduleDay day)
        {
            return day switch
            {
                Tpservices.ScheduleDay.ScheduleSunday => DayOfWeek.Sunday,
                Tpservices.ScheduleDay.ScheduleMonday => DayOfWeek.Monday,
                Tpservices.ScheduleDay.ScheduleTuesday => DayOfWeek.Tuesday,
                Tpservices.ScheduleDay.ScheduleWednesday => DayOfWeek.Wednesday,
                Tpservices.ScheduleDay.ScheduleThursday => DayOfWeek.Thursday,
                Tpservices.ScheduleDay.ScheduleFriday => DayOfWeek.Friday,
                Tpservices.ScheduleDay.ScheduleSaturday => DayOfWeek.Saturday,
                _ => DayOfWeek.Sunday
            };
        }

        /// <summary>
        /// The reverse mapping used when building requests; an out-of-range DayOfWeek value maps to
        /// ScheduleSunday.
        /// </summary>
        private static Tpservices.ScheduleDay MapDay(DayOfWeek day)
        {
            return day switch
            {
                DayOfWeek.Sunday => Tpservices.ScheduleDay.ScheduleSunday,
                DayOfWeek.Monday => Tpservices.ScheduleDay.ScheduleMonday,
                DayOfWeek.Tuesday => Tpservices.ScheduleDay.ScheduleTuesday,
                DayOfWeek.Wednesday => Tpservices.ScheduleDay.ScheduleWednesday,
                DayOfWeek.Thursday => Tpservices.ScheduleDay.ScheduleThursday,
                DayOfWeek.Friday => Tpservices.ScheduleDay.ScheduleFriday,
                DayOfWeek.Saturday => Tpservices.ScheduleDay.ScheduleSaturday,
                _ => Tpservices.ScheduleDay.ScheduleSunday
            };
        }
        #endregion
        #endregion

        #region Private Methods
        /// <summary>
        /// Relays the agent's scan activity unchanged to ScanActivityUpdated subscribers.
        /// </summary>
        private void OnScanActivityReceived(ScanActivity scanActivity)
        {
            ScanActivityUpdated?.Invoke(scanActivity);
        }

        /// <summary>
        /// Prefers the agent's own list so the exact Type and Source strings it stored are used for
        /// removal; agent entries match when ExclusionHelper.ToSourcePath of their Source equals
        /// the exclusion's Source ignoring case. On a failed read or an exception it falls back to
        /// local rows with the same source, formatted by GetFormattedSource.
        /// </summary>
        private async Task<List<(Tpservices.ObjectKind Type, string Source)>> GetExclusionRemovalTargets(ExclusionItemEx exclusion)
        {
            try
            {
                var result = await this._threatProtectionService.GetAllExclusionsAsync();
                if (result?.IsSuccess == true && result.Data != null)
                {
                    return result.Data
                        .Where(item => string.Equals(
                            ExclusionHelper.ToSourcePath(item.Source),
                            exclusion.Source,
                            StringComparison.OrdinalIgnoreCase))
                        .Select(item => (item.Type, item.Source))
                        .ToList();
                }

                _logger.LogWarning(
                    "Could not read the agent's exclusion list; falling back to the local allowed list. Error: {Error}",
                    result?.ErrorMessage ?? "None");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to read the agent's exclusion list.");
            }

            return ExcludedThreats
                .Where(item => ExclusionHelper.IsSameSource(item, exclusion))
                .Select(item => (item.Type, ExclusionHelper.GetFormattedSource(item)))
                .ToList();
        }

        /// <summary>
        /// One agent removal; failures and exceptions are logged and both return false, which tells
        /// RemoveFromExclusion to keep the local rows.
        /// </summary>
        private async Task<bool> RemoveSingleExclusion(Tpservices.ObjectKind type, string source)
        {
            try
            {
                var result = await _threatProtectionService.RemoveExclusionsAsync(type, source);
                if (!result.IsSuccess)
                {
                    _logger.LogWarning(
                        "Failed to remove exclusion. Type: {Type}, Error: {Error}",
                        type,
                        result.ErrorMessage);
                }

                return result.IsSuccess;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to remove exclusion. Type: {Type}", type);
            }

            return false;
        }

        /// <summary>
        /// Queues a new row only when ExcludedThreats has no entry of that kind and source; the
        /// caller commits the queue in one AddRange.
        /// </summary>
        private void AddExclusionIfMissing(Tpservices.ObjectKind kind, string source, List<ExclusionItemEx> pendingAdds)
        {
            if (!ExclusionHelper.Contains(kind, source, ExcludedThreats))
            {
                _logger.LogDebug("Adding to the exclusion list as it does not contain the item");
                pendingAdds.Add(new ExclusionItemEx(source, kind));
            }
            else
            {
                _logger.LogDebug("Skipping the item as the exclusion list already contains the item");
            }
        }

        /// <summary>
        /// Does nothing when the service never initialized; otherwise license sync is stopped
        /// first, then the service.
        /// </summary>
        private void StopThreatProtectionService()
        {
            if(_threatProtectionService.IsInitialized)
            {
                _licenseSyncService.Stop();
                _threatProtectionService.Stop();
            }
        }

        /// <summary>
        /// Copies the agent configuration into the setting values; GetConfigurationAsync calls it
        /// on the display thread. Missing sub-configurations read as off, and
        /// SuspiciousLinkBlocking is on when either content or URL blocking is. A null history
        /// configuration returns early and leaves IncognitoMode at its previous value.
        /// </summary>
        private void RefreshConfiguration(Tpservices.Configurations? configuration)
        {
            if (configuration == null)
            {
                _logger.LogWarning("WebConfiguration is null.");
                return;
            }

            var webConfig = configuration.WebConfiguration;

            WebProtectionSettings[ThreatProtectionSettingsType.AdBlocking].IsEnabled = webConfig.BlockAdware;
            WebProtectionSettings[ThreatProtectionSettingsType.SuspiciousLinkBlocking].IsEnabled = webConfig.BlockContent || webConfig.BlockUrl;
            WebProtectionSettings[ThreatProtectionSettingsType.NetworkTrafficBlocking].IsEnabled = webConfig.BlockNetworkAttack;

            DeviceProtectionSettings[ThreatProtectionSettingsType.ActiveProtection].IsEnabled = configuration.OnAccessConfig?.Enabled ?? false;
            DeviceProtectionSettings[ThreatProtectionSettingsType.ScanOverBattery].IsEnabled = configuration.ScheduledScanOptions?.AllowScanOnBattery ?? false;

            ProcessMonitoringSettings[ThreatProtectionSettingsType.AdvancedActiveProtection].IsEnabled = configuration.AtcConfig?.Enabled ?? false;
            ProcessMonitoringSettings[ThreatProtectionSettingsType.AntiExploit].IsEnabled = configuration.ExploitConfig?.Enabled ?? false;
            ProcessMonitoringSettings[ThreatProtectionSettingsType.AntiRansomware].IsEnabled = configuration.RansomProtectConfig?.Enabled ?? false;

            var historyConfig = configuration?.GeneralOptions?.HistoryConfiguration;
            if (historyConfig == null)
            {
                _logger.LogWarning("HistoryConfiguration is null.");
                return;
            }

            // IncognitoMode is on when either detection or statistics history is disabled; while
            // it is on, OnThreatDetected stops adding new threats to Threats.
            WebProtectionSettings[ThreatProtectionSettingsType.IncognitoMode].IsEnabled = historyConfig.DisableDetection || historyConfig.DisableStatistics;
        }

        /// <summary>
        /// async void, so no exception can reach a caller and every one is caught here. Each pass
        /// recomputes the delay from the clock, so a slow DayChanged handler or a clock change only
        /// moves the next wake-up. Cancellation from Dispose surfaces as TaskCanceledException from
        /// Task.Delay and ends the loop without a log entry.
        /// </summary>
        private async void StartDailyRefreshLoop()
        {
            try
            {
                while (!_ctsServiceDispose.Token.IsCancellationRequested)
                {
                    var delay = CalculateDelayUntilMidnight();
                    _logger.LogInformation($"Awaiting midnight trigger {delay} for end of day rollover");

                    await Task.Delay(delay, _ctsServiceDispose.Token);

                    _logger.LogInformation($"Executing end of day rollover");

                    try
                    {
                        // A failing DayChanged handler is logged and the loop waits for the next
                        // midnight.
                        DayChanged?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error executing end of day rollover task.");
                    }
                }

                _logger.LogInformation("exiting end of day wait loop");
            }
            catch (TaskCanceledException)
            {
                //Do nothing
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error in refresh loop");
            }
        }

        /// <summary>
        /// Example: at 22:30:00 local time the next midnight is 00:00 of the following day, the gap
        /// is 1:30:00 and ten seconds are added, so the loop waits 1:30:10. At exactly 00:00:00 it
        /// waits a full day plus ten seconds.
        /// </summary>
        private TimeSpan CalculateDelayUntilMidnight()
        {
            var now = TimeProvider.System.GetLocalNow().DateTime;
            var nextMidnight = now.Date.AddDays(DailyRefreshPeriodDays);
            return (nextMidnight - now).Add(TimeSpan.FromSeconds(DailyRefreshDelaySeconds));
        }

        /// <summary>
        /// Supplies the bearer token for LicenseSyncService. A non-empty JwtToken in settings is
        /// returned as stored, without the bearer format; otherwise the user's WebProtectionJwt is
        /// wrapped with ThreatProtectionBearerTokenFormat. An empty string comes back when no token
        /// exists even after the user's product access is refreshed.
        /// </summary>
        private async Task<string> GetWebProtectionJwtToken()
        {
            if(!string.IsNullOrEmpty(_settingsManager.Settings?.ThreatProtection?.JwtToken))
            {
                _logger.LogDebug("Using the JWT token from config...");
                return _settingsManager.Settings?.ThreatProtection?.JwtToken!;
            }

            // Completes at once and does not yield; the method continues synchronously into the
            // user lookup.
            await Task.CompletedTask;

            // Fetch the WebProtectionJwt from the user. This token is used in Bearer format.
            var user = _userAccountService.User;
            var webProtectionJwt = user?.WebProtectionJwt;

            if (string.IsNullOrWhiteSpace(user?.WebProtectionJwt))
            {
                _logger.LogWarning("WebProtectionJwt not available. Proceeding without JWT.");
                // Awaited so the user object is read again afterwards and can carry a token the
                // refresh brought in.
                await _userAccountService.RefreshUserProductAccess().ConfigureAwait(false);

                // Only the first missing-token case per session records InvalidJWT;
                // OnAuthenticationStatusChanged clears the flag on sign-in.
                if (Interlocked.CompareExchange(ref _isInvalidJWTReported, 1, 0) == 0)
                {
                    _telemetryService.RecordEvent(
                        TelemetryConstants.Events.InvalidJWT,
                        telemetryLevel: MELVINIX.Telemetry.Enums.TelemetryLevel.Warning);
                }

                var refreshedJwt = _userAccountService.User?.WebProtectionJwt;

                if (string.IsNullOrWhiteSpace(refreshedJwt))
                {
                    _logger.LogWarning("WebProtectionJwt still not available after refresh. Returning empty string.");
                    return string.Empty;
                }

                webProtectionJwt = refreshedJwt;
            }

            _logger.LogInformation("WebProtectionJwt retrieved successfully. Applying license.");
            return string.Format(Strings.ThreatProtectionBearerTokenFormat, webProtectionJwt);
        }
        #endregion

        #region Private Event Handlers

        /// <summary>
        /// This method handles the antivirus detection report from the threat protection
        /// service and launches the threat protection spotlight once.
        /// </summary>
        /// <param name="status"></param>
        private void OnAntivirusDetectionReportReceived(AntivirusDetectionReport? status)
        {
            // A null report is logged and does not use up the single spotlight launch.
            if (status is null)
            {
                _logger.LogWarning("AntivirusConflict report received with null payload.");
                return;
            }

            // Launched only once; it may take a long time, so it is not awaited here
            if (Interlocked.CompareExchange(ref _spotlightLaunched, 1, 0) == 0)
            {
                _ = TryLaunchThreatProtectionSpotlightAsync(status.HasAntivirusConflict);
            }
        }

        /// <summary>
        /// Shared by every detection event. In IncognitoMode the threat is not added to Threats,
        /// but a FileQuarantine is still added to QuarantinedFiles so quarantined files stay
        /// listed. Exceptions are caught inside the dispatched action and logged.
        /// </summary>
        private void OnThreatDetected(IThreat threat)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                try
                {
                    if (!IsEnabled(ThreatProtectionSettingsType.IncognitoMode))
                    {
                        Threats.Add(threat);
                    }
                    if (threat is FileQuarantine file)
                    {
                        QuarantinedFiles.Add(file);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error while handling threat of type " + threat?.GetType().Name);
                }
            });
        }

        /// <summary>
        /// This methods handles feature status change event from the agent.
        /// It is requried for compatiblilty for legacy features.
        /// </summary>
        /// <param name="isActive"></param>
        private void OnSystemScanFeatureStatusChanged(bool isActive)
        {
            SystemScanFeatureStatusChanged?.Invoke(isActive);
        }

        /// <summary>
        /// Handles each agent status with independent checks: Running clears the all-protection-off
        /// flag, Running and NoFeaturesEnabled reload all data, LicenseInvalid requests renewal
        /// with the user's current WebProtection access, and NotRunning records agent diagnostics.
        /// Running therefore does both of the first two.
        /// </summary>
        private void OnAgentStatusChanged(StatusInfo status)
        {
            AgentStatus = status.Current;

            if (status.Current == AgentServiceStatus.Running)
            {
                UIHelper.RunOnDisplayThread(() => SetWasAllRealTimeProtectionOff(false));
            }

            if (status.Current == AgentServiceStatus.Running || status.Current == AgentServiceStatus.NoFeaturesEnabled)
            {
                TimeSpan timeout = TimeSpan.FromSeconds(DataLoadTimeoutInSeconds);
                // The reload runs on the thread pool and the handler returns at once.
                _ = Task.Run(async () =>
                {
                    // A token for this reload only, cancelled on timeout; Dispose does not cancel
                    // it.
                    var cts = new CancellationTokenSource();
                    var token = cts.Token;

                    // Step 1: Start all data loading tasks
                    // Note: These tasks may still be executing when we exit the thread in the event of a timeout.
                    await SetBlockWebPagePathAsync(token);
                    // Started together without awaiting, so the eight loads run at the same time.
                    // Each one catches its own errors and returns false, so the awaits below do
                    // not throw.
                    var configTask = GetConfigurationAsync(token);
                    var threatsTask = LoadThreats(token);
                    var allowListTask = LoadExcludedItems(token);
                    var quarantineTask = LoadQuarantine(token);
                    var scanSummaryTask = LoadScanSummary(token);
                    var scheduledScanInfoTask = LoadScheduledScanInfo(token);
                    var scheduleScanTask = LoadScheduledScans(token);
                    var scanHistoryTask = LoadScanHistory(token);

                    // Step 2: Create timeout task
                    var timeoutTask = Task.Delay(timeout, token);

                    // Step 3: Wait for either all data to load or timeout
                    var dataTasks = Task.WhenAll(configTask, threatsTask, allowListTask, quarantineTask, scanSummaryTask, scheduledScanInfoTask, scheduleScanTask, scanHistoryTask);
                    // Example: if the threat list takes 40 seconds the 30-second delay finishes
                    // first, the token is cancelled and nothing is published; loads that already
                    // updated their collections keep those updates.
                    var completedTask = await Task.WhenAny(dataTasks, timeoutTask);

                    // Step 4: Handle completion or timeout
                    if (completedTask == timeoutTask)
                    {
                        cts.Cancel(); //Cancel all operations
                        _logger.LogWarning("Timeout occurred while loading configuration and threats.");
                        return;
                    }

                    // Step 5: Collect the load results
                    var configResult = await configTask;
                    var threatsResult = await threatsTask;
                    var allowListResult = await allowListTask;
                    var quarantineResult = await quarantineTask;
                    var scanSummaryResult = await scanSummaryTask;
                    var scheduledScanInfoResult = await scheduledScanInfoTask;
                    var scheduleScanResult = await scheduleScanTask;
                    var scanHistoryResult = await scanHistoryTask;

                    bool[] loadResults = { configResult, threatsResult, allowListResult, quarantineResult, scanSummaryResult, scheduledScanInfoResult, scheduleScanResult, scanHistoryResult };
                    // Published once all loads have finished, whatever their individual results.
                    _aggregator.GetEvent<PubSubEvent>().Publish();

                    if (_isBeta)
                    {
                        _betaFeedbackService.Start();
                    }
                });
            }

            if (status.Current == AgentServiceStatus.LicenseInvalid)
            {
                // RenewLicense still skips the request when auto-renew is off or the service is
                // not initialized.
                bool hasAccess = _userAccountService.HasAccess(ProductAccess.WebProtection);
                RenewLicense(hasAccess);
            }

            if (status.Current == AgentServiceStatus.NotRunning)
            {
                RecordAgentDiagnosticsInfo();
            }
        }

        /// <summary>
        /// Only entering Running matters; previous is not read. Diagnostics are recorded and the
        /// parent process id is sent on a background task.
        /// </summary>
        private void OnServiceStatusChanged(AgentServiceStatus previous, AgentServiceStatus current)
        {
            if (current == AgentServiceStatus.Running)
            {
                RecordServiceDiagnosticsInfo();

                // setting parent to notify ungraceful services down if the parent PID is still alive, 
                // disconnects from the service if the PID is not alive
                // but since service doesn't touch the parent pid, the service continues to run.
                _ = Task.Run(async () =>
                {
                    await _threatProtectionService
                    .SetParentProcessAsync(Environment.ProcessId)
                    .ConfigureAwait(false);
                });
            }
        }

        /// <summary>
        /// Writes and calls Save only when the value changes, so repeated calls with the same value
        /// do nothing.
        /// </summary>
        private void SetWasAllRealTimeProtectionOff(bool allOff)
        {
            var tpSettings = _settingsManager.Settings.ThreatProtection;
            if (tpSettings.WasAllRealTimeProtectionOff != allOff)
            {
                tpSettings.WasAllRealTimeProtectionOff = allOff;
                _settingsManager.Save(true);
            }
        }

        /// <summary>
        /// This handler can only clear the flag: a completed change with any web flag (SettingsType
        /// non-zero) or any real-time setting on stores false. GetConfigurationAsync also publishes
        /// this event with CurrentProtections after each configuration load, so a reload with
        /// protections on clears it too.
        /// </summary>
        private void OnSettingsConfigured((ThreatProtectionSettingsType SettingsType, OperationPhase Phase) eventData)
        {
            if (eventData.Phase != OperationPhase.Completed)
            {
                // We are only concerned about the completed phase.
                return;
            }
            // The user changed a setting on their own, reset the WasAllRealTanProtectionOff to false
            bool anyProtectionOn = eventData.SettingsType != 0
                || RealTimeProtectionSettings.Any(s => s.IsEnabled);

            if(anyProtectionOn)
            {
                SetWasAllRealTimeProtectionOff(false);
            }
        }

        /// <summary>
        /// Points the agent at the block pages for the current culture,
        /// ProductResource\WebPages\&lt;Culture&gt;, along with the user's access token; a missing
        /// folder is only logged. Every exception, cancellation included, is logged here and not
        /// rethrown.
        /// </summary>
        private async Task SetBlockWebPagePathAsync(CancellationToken token = default)
        {
            try
            {
                token.ThrowIfCancellationRequested();

                var htmlFolderPath = Path.Combine(ApplicationHelper.GetFolderPath(AppFolder.ProductResource), "WebPages", _settingsManager.Settings.Culture);

                if (Directory.Exists(htmlFolderPath))
                {
                    var userToken = await _userAccountService.GetUserToken(token);
                    _logger.LogInformation("Setting blocked page directory path");
                    await _threatProtectionService.SetBlockWebPagePathAsync(htmlFolderPath, userToken.AccessToken, token);
                }
                else
                {
                    _logger.LogWarning("Blocked page directory path does not exists");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while setting web page path");
            }
        }

        /// <summary>
        /// Overall results refresh the shared ScanSummary entries; today's results go only to
        /// DailyScanCountsUpdated subscribers.
        /// </summary>
        private void OnScanReportReceived(ScanResult[] overallScanResults, ScanResult[] todayScanResults)
        {
            UpdateSummary(overallScanResults);

            DailyScanCountsUpdated?.Invoke(todayScanResults);
        }

        /// <summary>
        /// Null counts are ignored; both summary counts are written on the display thread.
        /// </summary>
        private void OnProtectionBlockedCountsReceived(ProtectionBlockedCounts counts)
        {
            if (counts == null)
            {
                return;
            }

            UIHelper.RunOnDisplayThread(() =>
            {
                DeviceProtectionSummary.ThreatCount = counts.DeviceProtectionBlocked;
                ActiveProtectionSummary.ThreatCount = counts.ActiveProtectionBlocked;
            });
        }

        /// <summary>
        /// Drops threats with a Timestamp at or before ExpiredTimestamp. Example: with
        /// ExpiredTimestamp at 10:00, a threat at 10:00 is removed and one at 10:01 stays; a null
        /// entry gives a null comparison, which is false, so it stays.
        /// </summary>
        private void OnHistoryCleared(HistoryCleared cleared)
        {
            if (cleared == null)
            {
                _logger.LogInformation("OnHistoryCleared called with null parameter");
                return;
            }

            UIHelper.RunOnDisplayThread(() =>
            {
                try
                {
                    var expiredThreats = Threats.Where((file) => file?.Timestamp <= cleared.ExpiredTimestamp).ToList();

                    if (expiredThreats.Count == 0)
                    {
                        _logger.LogInformation("No threats to remove for timestamp: {Timestamp}", cleared.ExpiredTimestamp);
                        return;
                    }

                    _logger.LogInformation("Removing {Count} expired threats from history", expiredThreats.Count);

                    // O(n) removal, but only once
                    Threats.RemoveRange(expiredThreats, _ctsServiceDispose.Token);

                    _logger.LogInformation("Threat history cleanup completed. Remaining threats: {Count}", Threats.Count);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to clear Threat history for timestamp: {Timestamp}", cleared?.ExpiredTimestamp);
                }
            });
        }

        /// <summary>
        /// Same rule as OnHistoryCleared for quarantined files: entries at or before
        /// ExpiredTimestamp are removed and the rest keep their place.
        /// </summary>
        private void OnQuarantineCleared(QuarantineCleared cleared)
        {
            if (cleared == null)
            {
                _logger.LogWarning("OnQuarantineCleared called with null parameter");
                return;
            }

            try
            {
                UIHelper.RunOnDisplayThread(() =>
                {
                    var expiredFiles = QuarantinedFiles.Where((file) => file?.Timestamp <= cleared.ExpiredTimestamp).ToList();

                    if (expiredFiles.Count == 0)
                    {
                        _logger.LogInformation("No quarantined files to remove for timestamp: {Timestamp}", cleared.ExpiredTimestamp);
                        return;
                    }

                    _logger.LogInformation("Removing {Count} expired quarantined files", expiredFiles.Count);

                    // O(n) removal, but only once
                    QuarantinedFiles.RemoveRange(expiredFiles);

                    //Refresh the quarantine file display so that the URI's get refreshed and reload without refreshing the complete list
                    foreach (var file in QuarantinedFiles)
                    {
                        file.RefreshAutoRemoval();
                    }
                    _logger.LogInformation("Quarantine cleanup completed. Remaining files: {Count}", QuarantinedFiles.Count);


                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to clear quarantined files for timestamp: {Timestamp}", cleared?.ExpiredTimestamp);
            }
        }

        /// <summary>
        /// Only recorded into the aggregator; the aggregator is disposed in Dispose.
        /// </summary>
        private void OnUrlScanErrorReceived(UrlScanError error)
        {
            _urlScanErrorAggregator.Record(error);
        }

        /// <summary>
        /// Only recorded into the error activity aggregator, which Dispose also disposes.
        /// </summary>
        private void OnErrorActivityReceived(ErrorActivity error)
        {
            _errorActivityAggregator.Record(error);
        }

        /// <summary>
        /// StartThreatProtectionService is called on every change whose flags include
        /// WebProtection; any change without it stops the service, which
        /// StopThreatProtectionService skips when the service is not initialized.
        /// </summary>
        private void OnProductAccessChanged(object? sender, ProductAccess e)
        {
            var isWebSecurityEnabled = e.HasFlag(ProductAccess.WebProtection);
            if (isWebSecurityEnabled)
            {
                //The service was cleanly stopped whn the user had toggle it off, now we
                //configure and start the user has toggled it back on
                StartThreatProtectionService();
            }
            else
            {
                //Stop only there is full product access issue and the product access is being removed
                StopThreatProtectionService();
            }
        }

        /// <summary>
        /// Sign-out stops the service and sign-in rearms the one-time InvalidJWT telemetry; other
        /// statuses change nothing.
        /// </summary>
        private void OnAuthenticationStatusChanged(object? sender, AuthenticationStatus status)
        {
            if (status == AuthenticationStatus.NotAuthenticated)
            {
                //Stop the service when the user logs out
                StopThreatProtectionService();
            }

            if (status == AuthenticationStatus.Authenticated)
            {
                // Clean up once per session
                Interlocked.Exchange(ref _isInvalidJWTReported, 0);
            }
        }

        /// <summary>
        /// Only logged; GetWebProtectionJwtToken reads the current user whenever license sync asks,
        /// so nothing is cached here to update.
        /// </summary>
        private void OnTokenRefreshed(ISDK sender)
        {
            _logger.LogInformation("Token refreshed event received.");
        }
        #endregion

        #region Event Subscription
        /// <summary>
        /// Each detection event routes to OnThreatDetected; status, report, clear and error events
        /// have their own handlers. The settings handler is a lambda and reacts only to the Culture
        /// property.
        /// </summary>
        private void SubscribeToEvents()
        {
            _threatProtectionService.AdwareDetected += OnThreatDetected;
            _threatProtectionService.FileMalwareDetected += OnThreatDetected;
            _threatProtectionService.FileDownloadBlocked += OnThreatDetected;
            _threatProtectionService.WebMalwareDetected += OnThreatDetected;
            _threatProtectionService.NetworkAttackDetected += OnThreatDetected;
            _threatProtectionService.FileQuarantined += OnThreatDetected;
            _threatProtectionService.AtcDetected += OnThreatDetected;
            _threatProtectionService.ExploitDetected += OnThreatDetected;
            _threatProtectionService.RansomwareDetected += OnThreatDetected;
            _threatProtectionService.AgentStatusChanged += OnAgentStatusChanged;
            _aggregator.GetEvent<PubSubEvent<(ThreatProtectionSettingsType, OperationPhase)>>().Subscribe(OnSettingsConfigured);
            _threatProtectionService.ServiceStatusChanged += OnServiceStatusChanged;
            _threatProtectionService.ScanReportReceived += OnScanReportReceived;
            _threatProtectionService.ProtectionBlockedCountsReceived += OnProtectionBlockedCountsReceived;
            _threatProtectionService.QuarantineClearDetected += OnQuarantineCleared;
            _threatProtectionService.HistoryClearDetected += OnHistoryCleared;
            _threatProtectionService.UrlScanErrorReceived += OnUrlScanErrorReceived;
            _threatProtectionService.AntivirusDetectionReportReceived += OnAntivirusDetectionReportReceived;
            _threatProtectionService.ScanActivityReceived += OnScanActivityReceived;
            _threatProtectionService.SystemScanFeatureStatusChanged += OnSystemScanFeatureStatusChanged;
            _threatProtectionService.ErrorActivityReceived += OnErrorActivityReceived;

            _userAccountService.ProductAccessChanged += OnProductAccessChanged;
            _sdk.AuthenticationStatusChanged += OnAuthenticationStatusChanged;
            _settingsManager.Settings.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(Settings.AppSettings.Culture))
                {
                    return;
                }

                // The block page folder is re-sent for the new culture only while the service is
                // initialized; scheduled scan texts are refreshed either way.
                if (_threatProtectionService.IsInitialized)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await SetBlockWebPagePathAsync().ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            /* expected */
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(ex, "Error while setting HTML path on culture change");
                        }
                    });
                }

                foreach (var item in ScheduledScans)
                {
                    item.RefreshLocalizedText();
                }
            };
            _sdk.TokenRefreshed += OnTokenRefreshed;
        }

        /// <summary>
        /// Detaches handlers from the threat service, the event aggregator, the account service and
        /// the SDK; Dispose calls it before cancelling the loop.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            _threatProtectionService.AdwareDetected -= OnThreatDetected;
            _threatProtectionService.FileMalwareDetected -= OnThreatDetected;
            _threatProtectionService.WebMalwareDetected -= OnThreatDetected;
            _threatProtectionService.NetworkAttackDetected -= OnThreatDetected;
            _threatProtectionService.FileQuarantined -= OnThreatDetected;
            _threatProtectionService.AtcDetected -= OnThreatDetected;
            _threatProtectionService.ExploitDetected -= OnThreatDetected;
            _threatProtectionService.RansomwareDetected -= OnThreatDetected;
            _threatProtectionService.AgentStatusChanged -= OnAgentStatusChanged;
            _aggregator.GetEvent<PubSubEvent<(ThreatProtectionSettingsType, OperationPhase)>>().Unsubscribe(OnSettingsConfigured);
            _threatProtectionService.ServiceStatusChanged -= OnServiceStatusChanged;
            _threatProtectionService.ScanReportReceived -= OnScanReportReceived;
            _threatProtectionService.ProtectionBlockedCountsReceived -= OnProtectionBlockedCountsReceived;
            _threatProtectionService.QuarantineClearDetected -= OnQuarantineCleared;
            _threatProtectionService.HistoryClearDetected -= OnHistoryCleared;
            _threatProtectionService.UrlScanErrorReceived -= OnUrlScanErrorReceived;
            _threatProtectionService.ScanActivityReceived -= OnScanActivityReceived;
            _threatProtectionService.SystemScanFeatureStatusChanged -= OnSystemScanFeatureStatusChanged;
            _threatProtectionService.ErrorActivityReceived -= OnErrorActivityReceived;

            _userAccountService.ProductAccessChanged -= OnProductAccessChanged;
            _sdk.AuthenticationStatusChanged -= OnAuthenticationStatusChanged;

            _sdk.TokenRefreshed -= OnTokenRefreshed;
        }
        #endregion

        #region Private Helpers
        /// <summary>
        /// Replaces ScanHistory with the agent's history; a failed call keeps the old list and
        /// returns false, and a success with null data leaves the list empty.
        /// </summary>
        private async Task<bool> LoadScanHistory(CancellationToken token)
        {
            try
            {
                var result = await _threatProtectionService.GetScanHistoryAsync(token);
                if (!result.IsSuccess)
                {
                    _logger.LogWarning($"Failed to load scan history: {result.ErrorMessage}.");
                    return false;
                }

                // Update UI in batch
                await UIHelper.RunOnDisplayThreadAsync(() =>
                {
                    ScanHistory.Clear();
                    if (result.Data != null)
                    {
                        ScanHistory.AddRange(result.Data);
                    }
                });
                return true;

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load scan history.");
                return false;
            }
        }

        /// <summary>
        /// Replaces Threats with the agent's stored detections. The filter compares exact runtime
        /// types, so plain ThreatActivity records are dropped while its subclasses are kept. Null
        /// or empty data clears the list; a failed call leaves it untouched.
        /// </summary>
        private async Task<bool> LoadThreats(CancellationToken token)
        {
            try
            {
                var threatsResult = await _threatProtectionService.GetAllDetectedItemsAsync(token);
                if (!threatsResult.IsSuccess)
                {
                    return threatsResult.IsSuccess;
                }

                if (threatsResult.Data == null || !threatsResult.Data.Any())
                {
                    await ClearListOnUiThreadAsync(Threats);
                    _logger.LogDebug("No threats data available. Received null data from threat protection service.");
                    return threatsResult.IsSuccess;
                }

                // Update UI in batch
                await UIHelper.RunOnDisplayThreadAsync(() =>
                {
                    // Adding history threats
                    Threats.Clear();
                    // We don't add the base threat type to the list
                    Threats.AddRange(threatsResult.Data.Where(t => t.GetType() != typeof(ThreatActivity)));
                });
                return threatsResult.IsSuccess;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load initial threat list.");
                return false;
            }
        }

        /// <summary>
        /// On success applies the configuration on the display thread and announces the resulting
        /// web flags as a completed settings change, which OnSettingsConfigured also receives.
        /// </summary>
        private async Task<bool> GetConfigurationAsync(CancellationToken token)
        {
            try
            {
                var configResult = await _threatProtectionService.GetConfigurationAsync(token);
                if (!configResult.IsSuccess)
                {
                    _logger.LogWarning($"Getting failure in GetConfiguration {configResult.ErrorMessage}.");
                    return configResult.IsSuccess;
                }

                UIHelper.RunOnDisplayThread(() =>
                {
                    RefreshConfiguration(configResult.Data);
                    _aggregator.GetEvent<PubSubEvent<(ThreatProtectionSettingsType, OperationPhase)>>().Publish((CurrentProtections, OperationPhase.Completed));
                });
                return configResult.IsSuccess;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load setting configuration.");
            }

            return false;
        }

        /// <summary>
        /// Mirrors the agent's exclusions as ExclusionItemEx rows built from Source and Type; a
        /// failed call leaves the local list as it was.
        /// </summary>
        private async Task<bool> LoadExcludedItems(CancellationToken token)
        {
            try
            {
                var result = await _threatProtectionService.GetAllExclusionsAsync(token);
                if (!result.IsSuccess)
                {
                    return result.IsSuccess;
                }

                if (result.Data == null || !result.Data.Any())
                {
                    await ClearListOnUiThreadAsync<ExclusionItemEx>(ExcludedThreats);
                    _logger.LogDebug("No excluded items available. Received null data from threat protection service.");
                    return result.IsSuccess;
                }

                UIHelper.RunOnDisplayThread(() =>
                {
                    ExcludedThreats.Clear();

                    ExcludedThreats.AddRange(result.Data.Select(allowedItem => new ExclusionItemEx(allowedItem.Source, allowedItem.Type)));
                });

                return result.IsSuccess;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load allowed items.");
            }

            return false;
        }

        /// <summary>
        /// Same pattern as the other loads: replace the list on data, clear it on empty or null
        /// data, keep it on failure.
        /// </summary>
        private async Task<bool> LoadQuarantine(CancellationToken token)
        {
            try
            {
                var result = await _threatProtectionService.GetAllQuarantineItemsAsync(token);
                if (!result.IsSuccess)
                {
                    return result.IsSuccess;
                }

                if (result.Data == null || !result.Data.Any())
                {
                    await ClearListOnUiThreadAsync(QuarantinedFiles);
                    _logger.LogDebug("No quarantine files available. Received null data from threat protection service.");
                    return result.IsSuccess;
                }

                UIHelper.RunOnDisplayThread(() =>
                {
                    QuarantinedFiles.Clear();
                    QuarantinedFiles.AddRange(result.Data);
                });
                return result.IsSuccess;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load quarantine items.");
            }

            return false;
        }

        /// <summary>
        /// Stores the raw summary in ScanReport and loads its Stats into ScanSummary, both on the
        /// display thread; null data leaves both unchanged and still counts as success.
        /// </summary>
        private async Task<bool> LoadScanSummary(CancellationToken token)
        {
            try
            {
                var result = await _threatProtectionService.GetScanSummaryAsync(token: token);
                if (!result.IsSuccess)
                {
                    return result.IsSuccess;
                }

                var summary = result.Data;

                if (summary == null)
                {
                    _logger.LogDebug("No scan summary available. Received null data from threat protection service.");
                    return result.IsSuccess;
                }

                await UIHelper.RunOnDisplayThreadAsync(() =>
                {
                    ScanReport = result.Data;
                    UpdateSummary(result.Data);
                });

                return result.IsSuccess;

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load scan summary.");
            }

            return false;
        }

        /// <summary>
        /// Keeps the previous ScheduledScanInfo when the call fails or returns no data, so
        /// ResolveScheduledFolderPath still sees the last known runs.
        /// </summary>
        private async Task<bool> LoadScheduledScanInfo(CancellationToken token)
        {
            try
            {
                var infoResult = await _threatProtectionService.GetScheduledScanInfoAsync(token);
                var info = infoResult.IsSuccess ? infoResult.Data : null;
                if (info != null)
                {
                    ScheduledScanInfo = info;
                }
                return infoResult.IsSuccess;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load scheduled scan info.");
            }

            return false;
        }

        /// <summary>
        /// Rebuilds ScheduledScans from the agent's schedules and records their counts. Schedules
        /// that MapToScheduledScanItem rejects, those without days, are left out of the list but
        /// still counted in telemetry.
        /// </summary>
        private async Task<bool> LoadScheduledScans(CancellationToken token)
        {
            try
            {
                var result = await _threatProtectionService.GetScheduledScansAsync(token);
                if (!result.IsSuccess)
                {
                    return result.IsSuccess;
                }

                if (result.Data?.Scans == null || !result.Data.Scans.Any())
                {
                    await ClearListOnUiThreadAsync(ScheduledScans);
                    _logger.LogDebug("No scheduled scans available. Received null or empty list from threat protection service.");
                    RecordScheduledScansCountTelemetry([]);
                    return result.IsSuccess;
                }

                var scans = result.IsSuccess ? result.Data : null;
                if (scans != null)
                {
                    ScheduledScanInfoList = scans;
                }

                UIHelper.RunOnDisplayThread(() =>
                {
                    // Replace contents of the collection instead of reassigning
                    ScheduledScans.Clear();

                    foreach (var scan in result.Data.Scans)
                    {
                        var item = MapToScheduledScanItem(scan);
                        if (item != null)
                        {
                            ScheduledScans.Add(item);
                        }
                    }
                });
                RecordScheduledScansCountTelemetry(result.Data.Scans.ToArray());

                return result.IsSuccess;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load scheduled scans.");
                return false;
            }
        }

        /// <summary>
        /// Example: two Quick scans and one Full scan, one with catch-up, give
        /// scheduled_scans_Quick 2, scheduled_scans_Full 1, scheduled_scans 3 and
        /// catch_up_scheduled_scans 1, each key prefixed with threat_protection. An empty array
        /// records only the total and catch-up counts, both 0.
        /// </summary>
        private void RecordScheduledScansCountTelemetry(Tpservices.ScheduledScan[] scans)
        {
            var counts = scans.GroupBy(scan => scan.Scan.Type);

            var measurements = new Dictionary<string, double>();

            foreach (var grouping in counts)
            {
                measurements.Add($"threat_protection.scheduled_scans_{grouping.Key}", grouping.Count());
            }

            measurements.Add("threat_protection.scheduled_scans", scans.Count());

            measurements.Add("threat_protection.catch_up_scheduled_scans", scans.Count(scan => scan.CatchUpEnabled));

            _telemetryService.RecordMultipleMeasurements(TelemetryConstants.Events.ScheduledScansConfigured, measurements, MELVINIX.Telemetry.Enums.TelemetryMeasurementUnit.Count, operation: "performance");
        }

        /// <summary>
        /// A null scan or a schedule without days gives null. Agent Custom becomes Folder and takes
        /// the first path as FolderPath; Quick and Full map directly, and unknown or missing types
        /// fall back to Quick. Days are de-duplicated after the local-time conversion.
        /// </summary>
        private ScheduledScanItem? MapToScheduledScanItem(Tpservices.ScheduledScan scan)
        {
            if(scan == null)
            {
                return null;
            }

            var schedule = scan.Schedule ?? new Tpservices.ScanSchedule();
            var dayCount = schedule.Days?.Count ?? 0;

            if (dayCount == 0)
            {
                _logger.LogDebug("Skipping scheduled scan {ScanId}: schedule has no days.", scan.Id?.Name);
                return null;
            }

            var (scheduleTimeOnly, days) = TimeHelper.ToLocalTimeOfDay(schedule.Hour, schedule.Minute, schedule.Days.Select(MapDay));

            var scanType = scan.Scan?.Type ?? Tpservices.ScanType.Quick;
            var clientScanType = scanType switch
            {
                Tpservices.ScanType.Quick => MELVINIX.Core.Modules.ThreatProtection.Models.ScanType.Quick,
                Tpservices.ScanType.Full => MELVINIX.Core.Modules.ThreatProtection.Models.ScanType.Full,
                Tpservices.ScanType.Custom => MELVINIX.Core.Modules.ThreatProtection.Models.ScanType.Folder,
                _ => MELVINIX.Core.Modules.ThreatProtection.Models.ScanType.Quick
            };
            string? customFolderPath = clientScanType == MELVINIX.Core.Modules.ThreatProtection.Models.ScanType.Folder &&
                                       (scan.Scan?.Paths?.Count > 0)
                ? scan.Scan.Paths[0] : null;

            return new ScheduledScanItem
            {
                Id = scan.Id?.Name,
                Type = clientScanType,
                FolderPath = customFolderPath,
                Days = days.Distinct().ToList(),
                Hour = scheduleTimeOnly.Hour,
                Minute = scheduleTimeOnly.Minute,
                Enabled = scan.Enabled,
                CatchUpEnabled = scan.CatchUpEnabled
            };
        }

        /// <summary>
        /// Each result is dispatched separately, and kinds outside the four ScanSummary entries are
        /// ignored. The foreach variable is scoped per iteration, so each dispatched action loads
        /// its own result.
        /// </summary>
        private void UpdateSummary(ScanResult[] scanResults)
        {
            foreach (var result in scanResults)
            {
                UIHelper.RunOnDisplayThread(() =>
                {
                    if (ScanSummary.TryGetValue(result.Kind, out var current))
                    {
                        current.Load(result);
                    }
                });
            }
        }

        /// <summary>
        /// Runs on the caller's thread, which is the display thread when LoadScanSummary calls it.
        /// Stats keys are cast to ObjectKind; kinds without a ScanSummary entry are ignored.
        /// </summary>
        private void UpdateSummary(Tpservices.ScanSummary summary)
        {
            foreach (var item in summary.Stats)
            {
                var kind = (Tpservices.ObjectKind)item.Key;
                if (ScanSummary.TryGetValue(kind, out var current))
                {
                    current.Load(kind, item.Value);
                }
            }
        }

        /// <summary>
        /// Forwards renew to TriggerUpdate only when auto-renew is on and the service is
        /// initialized; otherwise it only logs.
        /// </summary>
        private void RenewLicense(bool renew)
        {
            if (_settingsManager.Settings.AutoRenewTPLicense && _threatProtectionService.IsInitialized)
            {
                _licenseSyncService.TriggerUpdate(renew);
            }
            else
            {
                _logger.LogInformation("Threat protection license auto renewal service is disabled or service not initialized");
            }
        }

        /// <summary>
        /// A null or empty list is left alone; only a non-empty list is cleared, on the display
        /// thread.
        /// </summary>
        private async Task ClearListOnUiThreadAsync<T>(IList<T> list)
        {
            await UIHelper.RunOnDisplayThreadAsync(() =>
            {
                if (list?.Count > 0)
                {
                    list.Clear();
                }
            });
        }

        #region Telemetry
        /// <summary>
        /// Fire-and-forget so the status handler returns at once; errors end up in the log.
        /// </summary>
        private void RecordServiceDiagnosticsInfo()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await RecordDiagnosticsInfo(ThreatProtectionSubsystems.Service);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error while recording service diagnostics info");
                }
            });
        }
        private void RecordAgentDiagnosticsInfo()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await RecordDiagnosticsInfo(ThreatProtectionSubsystems.Agent);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error while recording agent diagnostics info");
                }
            });
        }

        /// <summary>
        /// Records diagnostics per subsystem. Service reports both the service and agent parts,
        /// Agent only the agent part, and Unspecified neither; any other value reports only the
        /// service part. A failed call or null data records nothing.
        /// </summary>
        private async Task RecordDiagnosticsInfo(ThreatProtectionSubsystems subsystem)
        {
            var result = await _threatProtectionService.GetDiagnosticsInformationAsync(subsystem, true);
            if (!result.IsSuccess)
            {
                return;
            }
            var diagnosticsData = result.Data;
            if(diagnosticsData == null)
            {
                _logger?.LogWarning($"No diagnostics information present.");
                return;
            }

            if (subsystem != ThreatProtectionSubsystems.Agent && subsystem != ThreatProtectionSubsystems.Unspecified)
            {
                RecordDiagnosticsInfo(Strings.ThreatProtectionServiceProcessName, diagnosticsData.ServiceStatusCode, diagnosticsData.ServiceEventData);
            }

            if (subsystem == ThreatProtectionSubsystems.Agent || subsystem == ThreatProtectionSubsystems.Service)
            {
                RecordDiagnosticsInfo(Strings.ThreatProtectionAgentProcessName, diagnosticsData.AgentStatusCode, diagnosticsData.AgentEventData);
            }
        }

        /// <summary>
        /// A status code of 0 records nothing; any other code sends one warning event tagged with
        /// its source and carrying the trimmed data.
        /// </summary>
        private void RecordDiagnosticsInfo(string source, long statusCode, string data)
        {
            if (statusCode == 0)
            {
                return;
            }
            _telemetryService.RecordEvent(
                    "Threat Protection Diagnostics Report",
                new Dictionary<string, string> { { "record_source", source } },
                new Dictionary<string, object> { { "data", TrimToSentrySupportedSize(data) } },
                MELVINIX.Telemetry.Enums.TelemetryLevel.Warning);
        }


        /// <summary>
        /// Caps the payload at 15360 characters. Example: 20000 characters whose last newline at or
        /// before index 15360 sits at 15000 keep the first 15000 characters and get the truncation
        /// note appended; without any newline in range the cut is at exactly 15360.
        /// </summary>
        private string TrimToSentrySupportedSize(string data)
        {
            const int maximumDiagnosticsInfoLimit = 15360;

            if (string.IsNullOrEmpty(data) || data.Length <= maximumDiagnosticsInfoLimit)
            {
                return data;
            }

            // Try to trim at a line boundary within the safety limit
            int cutPoint = data.LastIndexOf('\n', maximumDiagnosticsInfoLimit);
            if (cutPoint == -1)
            {
                cutPoint = maximumDiagnosticsInfoLimit; // No line boundary found, cut at the limit
            }

            return data.Substring(0, cutPoint) + "\n\n[... TRUNCATED: Data exceeded 15KB safety limit...]";
        }

        #region Spotlight
        /// <summary>
        /// Background entry point. Marshals to the UI thread and delegates the actual
        /// navigation to <see cref="SpotlightNavigatorService"/>.
        /// </summary>
        private async Task TryLaunchThreatProtectionSpotlightAsync(bool isAvInstalled)
        {
            try
            {
                _logger.LogInformation("Spotlight launch: IsAnyAntivirusInstalled={IsAvInstalled}", isAvInstalled);

                // The override edits the navigator's configuration before Initialize runs on the
                // display thread.
                if (isAvInstalled)
                {
                    ApplyAvInstalledDescriptionOverride();
                }

                await UIHelper.RunOnDisplayThreadAsync(() => _spotlightNavigatorService.Initialize(TriggerType.Explicit))
                              .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Clearing the flag lets the next detection report try the launch again.
                Interlocked.Exchange(ref _spotlightLaunched, 0);
                _logger.LogWarning(ex, "Failed to launch Threat Protection spotlight.");
            }
        }

        /// <summary>
        /// When a third-party antivirus is detected, swap the spotlight's first
        /// description for the AV-aware key and keep only the "Learn more" button (which
        /// opens the help article describing how to avoid overlapping AV features).
        /// </summary>
        private void ApplyAvInstalledDescriptionOverride()
        {
            // Without a configuration or any spotlight entries, the default text and buttons are
            // left in place.
            if (!_spotlightNavigatorService.TryLoadConfiguration(out var root) || root == null)
            {
                _logger.LogWarning("Cannot override spotlight description: configuration is unavailable.");
                return;
            }

            // Only the first spotlight across all routes is changed; the rest keep their own text.
            var firstSpotlight = root.Route?.Routes?
                .SelectMany(r => r.Spotlights ?? Enumerable.Empty<Spotlight>())
                .FirstOrDefault();

            if (firstSpotlight == null)
            {
                _logger.LogWarning("Cannot override spotlight description: no spotlight entries found.");
                return;
            }

            firstSpotlight.DescriptionTextKey = "ThreatProtectionSpotlightConflictingAVDescription";

            // Replaces the whole action list, so every other button of that spotlight is removed.
            firstSpotlight.ActionList = new()
            {
                new()
                {
                    ButtonTextKey = "LearnMore",
                    StyleKey = "PrimaryButton",
                    IsDefault = true,
                    Action = () =>
                    {
                        _logger.LogInformation("Spotlight 'Learn more' clicked — opening {Url}.", Strings.AvConflictLearnMoreUrl);
                        ProcessUtils.LaunchUrl(Strings.AvConflictLearnMoreUrl);
                        return Task.FromResult(true);
                    }
                }
            };

            _logger.LogInformation("Spotlight overridden for AV-installed scenario: description={Key}, button=LearnMore.",
                "ThreatProtectionSpotlightConflictingAVDescription");
        }

        #endregion
        #endregion

        #endregion
    }
}
