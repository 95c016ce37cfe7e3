namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using global::Microsoft.Extensions.Logging;
    using Prism.Commands;
    using Prism.Events;
    using Prism.Services.Dialogs;
    using MELVINIX.Assets;
    using MELVINIX.Common.Enums;
    using MELVINIX.Core.Extensions;
    using MELVINIX.Core.Model;
    using MELVINIX.Core.Modules.ThreatProtection.Models;
    using MELVINIX.Orchestrator.Core.Events;
    using MELVINIX.Orchestrator.Core.Services;
    using MELVINIX.Services.Dialogs.Dtos;
    using MELVINIX.ThreatProtection.Activities;
    using MELVINIX.ThreatProtection.Enums;
    using MELVINIX.ThreatProtection.Model;
    using CyviNor.Controls;
    using CyviNor.Enums;
    using CyviNor.Events;
    using CyviNor.Helpers;
    using CyviNor.Model;
    using CyviNor.Services;
    using CyviNor.Settings;
    using MELVINIX.Core.Modules.ThreatProtection.Views;
    using CyviNor.Utils;
    using UILib.Extensions;
    using UILib.Utils;
    using ScanType = MELVINIX.Core.Modules.ThreatProtection.Models.ScanType;
    
    internal class ThreatProtectionActivityViewModel : ThreatProtectionContentViewModelBase
    {
        // 30-Day window (includes today). AddOrUpdateScanHistory drops the oldest point once the
        // chart holds more than this many days.
        const int TotalDays = 30;

        // How many recently-terminated scan ids to remember so a delayed broadcast (e.g. a
        // scan-started event re-broadcast after the scan ended) is not misclassified as a new
        // in-progress scan. Bounded — old ids are evicted first.
        const int MaxTerminatedScanIds = 64;

        readonly IEventAggregator _aggregator;
        readonly IDialogService _dialogService;
        readonly ILogger _logger;
        readonly WebProtectionService _webProtectionService;
        readonly AppSettingsManager _settingsManager;
        readonly IManagedProductStatusService _managedProductStatusService;
        readonly Service.ThreatProtectionCompatibilityService _compatibilityService;
        readonly Service.AntiVirusConflictChecker _antivirusConflictChecker;
        readonly ThreatProtectionDefinitionStatusViewModel _definitionStatusViewModel;

        DelegateCommand<ThreatProtectionSetting> _viewThreatsCommand;
        DelegateCommand _startManualScanCommand;
        DelegateCommand _startNextScanCommand;
        DelegateCommand _cancelManualScanCommand;
        DelegateCommand _openDeviceProtectionCommand;
        DelegateCommand _openRealTimeThreatsCommand;
        DelegateCommand _openMostRecentScanReportCommand;
        DelegateCommand _antivirusOnboardingScanNowCommand;
        DelegateCommand _antivirusOnboardingAddScheduleCommand;
        DelegateCommand _antivirusOnboardingCloseCommand;
        DelegateCommand _closeSettingsOverlayCommand;

        string _activeScanId;
        long _activeScanLastScannedCount;
        long _activeScanLastDetectedCount;
        bool _isActivityTabActive = true;
        bool _manualScanInProgress;

        // The scan id of the user-initiated manual scan, if any. Set when the Scan Now dialog
        // returns OK and cleared once that scan terminates. It is deliberately decoupled from
        // _manualScanInProgress (app-wide) and _activeScanId (which also follows scheduled
        // scans) so a scheduled scan firing while you are merely browsing the Scan Now dialog
        // can never be mistaken for your manual scan.
        string _manualScanId;

        // The latched "is this the user's manual scan" classification for the scan currently in
        // progress, keyed by its id. Classified ONCE per scan so a scheduled scan firing mid-way
        // cannot misclassify it, and the same latched flag is used both for the UI (ScanActivity)
        // and the terminal report (UpdateMostRecentScan) so they always agree. Cleared whenever
        // active scan state is cleared.
        string _classifiedScanId;
        bool _classifiedScanIsManual;

        // Model scan type of the user-started manual scan (for the launched-elsewhere popup label).
        ScanType _activeScanType;
        DateTime? _activeScanStartTime;

        // Destination folder of the user-started manual scan (folder scan only). Captured when the
        // Scan-Now dialog returns OK so the report can tag a folder scan with the folder name.
        string _activeScanFolderPath;

        // Model scan type of the next scheduled scan, when known. Replayed into the most recent scan
        // type once the scheduled scan terminates so the tile label and report-dialog icon match it.
        ScanType? _nextScanModelType;

        // Snapshot of the user's most recently terminated scan. Captured at the moment a scan ends so
        // the tile and report dialog keep showing it even after the in-progress state is cleared.
        ScanType _mostRecentScanType;
        string _mostRecentScanId;

        // Antivirus onboarding state.
        //   _awaitingOnboardingTrigger : armed when Threat Protection lands NotInstalled; the first
        //                                successful install/update afterwards is what the onboarding
        //                                experience is generated for.
        //   _onboardingNotificationShown: the "Launch Now" tray notification is shown at most once per
        //                                session, so the window-restore hook fires a single time.
        //   _windowRestoreHooked        : true while a one-shot window-restore subscription is active.
        //   _thirdPartyAntivirusPresent : null while the installed-AV query is in flight; true/false once
        //                                known. Onboarding is suppressed unless this is false.
        bool _awaitingOnboardingTrigger = false;
        bool _onboardingNotificationShown = false;
        bool _windowRestoreHooked = false;
        bool? _thirdPartyAntivirusPresent = null;

        // Terminal-state snapshot of the most recently completed scan. The detected / scanned counts
        // and timestamp are captured from each terminal ScanActivity (see UpdateMostRecentScan) and
        // held here so the tile and report dialog don't reset when the next run begins and
        // ClearActiveScanState clears _activeScanLastDetectedCount. _mostRecentScanStartDate and
        // _mostRecentScanStatus are snapshotted alongside it so the cached item lets us open the
        // same DeviceScanReportDialog the Device Protection history uses.
        DateTime? _mostRecentScanStartDate;
        ScanHistoryStatus _mostRecentScanStatus;
        string _mostRecentScanFolderPath;

        // Scan ids of scans that have already emitted a terminal state (success / failure /
        // cancel). Used to discard late-arriving start / activity broadcasts for a scan we have
        // already finished. Bounded — see MaxTerminatedScanIds.
        readonly HashSet<string> _terminatedScanIds = new(StringComparer.OrdinalIgnoreCase);
        readonly Queue<string> _terminatedScanIdOrder = new();

        public ThreatProtectionActivityViewModel(
            WebProtectionService webProtectionService,
            IEventAggregator aggregator,
            ILoggerProvider loggerProvider,
            AppSettingsManager settingsManager,
            IDialogService dialogService,
            IManagedProductStatusService managedProductStatusService,
            Service.ThreatProtectionCompatibilityService compatibilityService,
            Service.AntiVirusConflictChecker antivirusConflictChecker,
            ThreatProtectionDefinitionStatusViewModel definitionStatusViewModel) : base(aggregator)
        {
            Guard.Requires.NotNull(webProtectionService);
            Guard.Requires.NotNull(loggerProvider);
            Guard.Requires.NotNull(settingsManager);
            Guard.Requires.NotNull(dialogService);
            Guard.Requires.NotNull(managedProductStatusService);
            Guard.Requires.NotNull(compatibilityService);
            Guard.Requires.NotNull(antivirusConflictChecker);
            Guard.Requires.NotNull(definitionStatusViewModel);

            _aggregator = aggregator;
            _dialogService = dialogService;
            _webProtectionService = webProtectionService;
            _settingsManager = settingsManager;
            _managedProductStatusService = managedProductStatusService;
            _compatibilityService = compatibilityService;
            _antivirusConflictChecker = antivirusConflictChecker;
            _definitionStatusViewModel = definitionStatusViewModel;
            _logger = loggerProvider.CreateLogger(nameof(ThreatProtectionActivityViewModel));

            _compatibilityService.StateChanged += OnCompatibilityStateChanged;
            RefreshAgentUpdateState();

            ScanHistory = new ConcurrentSmartCollection<ChartDataPoint>();
            var dates = GenerateScanHistoryDates();
            ScanHistory.AddRange(dates);
            _aggregator.GetEvent<PubSubEvent>().Subscribe(() =>
            {
                OnScanStatsLoaded(_webProtectionService.ScanReport);
                UpdateScheduledScanInfo();
                InitializeMostRecentScanFromHistory();
                TryShowAntivirusOnboarding();
            }, ThreadOption.UIThread);
            _aggregator.GetEvent<ScheduledScansChangedEvent>().Subscribe(OnScheduledScansChanged, ThreadOption.UIThread);
            _aggregator.GetEvent<PubSubEvent<(ThreatProtectionSettingsType, OperationPhase)>>().Subscribe(eventData =>
            {
                if (eventData.Item2 == OperationPhase.Completed)
                {
                    OnSettingsUpdated(eventData.Item1);
                }
            }, ThreadOption.UIThread);
            _aggregator
                .GetEvent<PubSubEvent<(ScreenType source, ScreenTab tab, object parameters)>>()
                .Subscribe(OnTabSelected, ThreadOption.UIThread);
            _aggregator
                .GetEvent<PubSubEvent<(ManualScanAction action, string scanId, ScanType type, string scanFolderPath)>>()
                .Subscribe(OnManualScanEvent, ThreadOption.UIThread);

            _managedProductStatusService.StatusChanged += OnManagedProductStatusChanged;

            _webProtectionService.DayChanged += WebProtectionService_DayChanged;
            _webProtectionService.DailyScanCountsUpdated += OnDailyScanCountsUpdated;
            _webProtectionService.ScanActivityUpdated += OnScanActivityReceived;
            _webProtectionService.SystemScanFeatureStatusChanged += OnSystemScanFeatureStatusChanged;
            IsSystemScanFeatureActive = _webProtectionService.IsSystemScanFeatureActive;
            _webProtectionService.ScheduledScans.CollectionChanged += OnScheduledScansCollectionChanged;
            settingsManager.Settings.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(AppSettings.Culture))
                {
                    UIHelper.RunOnDisplayThread(() =>
                    {
                        AdwareStatistics.RaiseScanCount();
                        MaliciousFilesStatistics.RaiseScanCount();
                        MaliciousWebStatistics.RaiseScanCount();

                        AdwareStatistics.RaiseThreatCount();
                        MaliciousFilesStatistics.RaiseThreatCount();
                        MaliciousWebStatistics.RaiseThreatCount();
                        NetworkAttackStatistics.RaiseThreatCount();
                        ActiveProtectionStatistics.RaiseThreatCount();

                        RaisePropertyChanged(nameof(MostRecentDetectedCount));
                        RaisePropertyChanged(nameof(MostRecentScannedCount));
                        RaisePropertyChanged(nameof(TotalScannedUrl));
                        UpdateScheduledScanInfo();

                        // Scan-type labels resolve through string resources, but the bound values are
                        // captured strings, so re-resolve them from the current culture.
                        MostRecentScanType = ScanTypeLabel(_mostRecentScanType) ?? MostRecentScanType;
                        RaisePropertyChanged(nameof(TotalScannedUrlPrefix));
                        RaisePropertyChanged(nameof(TotalScannedUrlSuffix));

                        DeviceProtectionStatistics.RaiseThreatCount();

                        RaisePropertyChanged(nameof(MostRecentScanType));
                        RaisePropertyChanged(nameof(NextScanType));
                    });
                }
            };

            // Installed third-party antivirus is determined once here rather than being re-queried
            // on every scan broadcast; it suppresses the onboarding experience.
            DetermineThirdPartyAntivirusPresence();
        }

        public ICommand ChartRefreshCommand
        {
            get { return Get<ICommand>(); }
            set { Set(value); }
        }

        public ConcurrentSmartCollection<ChartDataPoint> ScanHistory
        {
            get { return Get<ConcurrentSmartCollection<ChartDataPoint>>(); }
            set { Set(value); }
        }

        public long TotalScannedUrl
        {
            get { return Get<long>(); }
            private set { Set(value); }
        }

        // Localized TotalScansFormat is split at its "{0}" so the template can bind the number
        // and lay out prefix + value + suffix in order. This assumes {0} appears once in the format.
        public string TotalScannedUrlPrefix
        {
            get => SplitScannedUrlFormat().Prefix;
        }

        public string TotalScannedUrlSuffix
        {
            get => SplitScannedUrlFormat().Suffix;
        }

        public ScanResult AdwareStatistics
        {
            get => _webProtectionService.ScanSummary[Tpservices.ObjectKind.Adware];
        }

        public ScanResult MaliciousWebStatistics
        {
            get => _webProtectionService.ScanSummary[Tpservices.ObjectKind.Url];
        }

        public ScanResult MaliciousFilesStatistics
        {
            get => _webProtectionService.ScanSummary[Tpservices.ObjectKind.File];
        }

        public ScanResult NetworkAttackStatistics
        {
            get => _webProtectionService.ScanSummary[Tpservices.ObjectKind.Network];
        }

        public ScanResult DeviceProtectionStatistics
        {
            get => _webProtectionService.DeviceProtectionSummary;
        }

        public ScanResult ActiveProtectionStatistics
        {
            get => _webProtectionService.ActiveProtectionSummary;
        }

        public ThreatProtectionSetting AdBlockingSetting
        {
            get => _webProtectionService.WebProtectionSettings[ThreatProtectionSettingsType.AdBlocking];
        }

        public ThreatProtectionSetting SuspiciousLinkBlockingSetting
        {
            get => _webProtectionService.WebProtectionSettings[ThreatProtectionSettingsType.SuspiciousLinkBlocking];
        }

        public ThreatProtectionSetting MaliciousDownloadBlockingSetting
        {
            get => _webProtectionService.DeviceProtectionSettings[ThreatProtectionSettingsType.ActiveProtection];
        }

        public ThreatProtectionSetting NetworkTrafficBlockingSetting
        {
            get => _webProtectionService.WebProtectionSettings[ThreatProtectionSettingsType.NetworkTrafficBlocking];
        }

        public bool IsIncognitoModeOn
        {
            get => _webProtectionService.IsEnabled(ThreatProtectionSettingsType.IncognitoMode);
        }

        public DateTime? MostRecentScanDate
        {
            get { return Get<DateTime?>(); }
            private set { Set(value); }
        }

        public ScanTriggerType MostRecentScanTrigger
        {
            get { return Get(defaultValue: ScanTriggerType.Manual); }
            private set { Set(value); }
        }

        // Captured at scan-start so the launched-elsewhere popup can name the scan type while the
        // scan is still in progress (MostRecentScanType is only populated once a scan terminates).
        public string ActiveScanTypeLabel
        {
            get { return Get<string>(); }
            private set { Set(value); }
        }

        public string MostRecentScanType
        {
            get { return Get<string>(); }
            private set { Set(value); }
        }

        public long MostRecentDetectedCount
        {
            get { return Get<long>(); }
            private set { Set(value); }
        }

        public long MostRecentScannedCount
        {
            get { return Get<long>(); }
            private set { Set(value); }
        }

        public bool HasMostRecentScan
        {
            get { return Get<bool>(); }
            private set { Set(value); }
        }

        public int ScheduledScansCount
        {
            get { return Get<int>(); }
            private set { Set(value); }
        }

        // True when at least one of the scheduled scans is enabled — not just when a
        // NextScanTime is populated.
        public bool HasEnabledScheduledScan
        {
            get { return Get<bool>(); }
            private set { Set(value); }
        }

        public int ManualScanProgressPercentage
        {
            get { return Get<int>(); }
            private set { Set(value); }
        }

        public bool IsSystemScanFeatureActive
        {
            get { return Get<bool>(); }
            private set { Set(value); }
        }

        public bool IsAgentUpdateFailed
        {
            get { return Get<bool>(); }
            private set { Set(value); }
        }

        public bool IsFullProtectionEnabled
        {
            get { return Get<bool>(); }
            private set { Set(value); }
        }

        // Real-time protection settings are evaluated independently of scheduled scans. The
        // consolidated DeviceProtectionTile uses these to distinguish a "real-time only" state
        // (protection is on, but no scheduled scan is configured) from "Full Protection".
        public bool IsRealTimeProtectionActive
        {
            get { return Get<bool>(); }
            private set { Set(value); }
        }

        public bool IsRealTimeProtectionPartial
        {
            get { return Get<bool>(); }
            private set { Set(value); }
        }

        public bool IsRealTimeProtectionFull
        {
            get { return Get<bool>(); }
            private set { Set(value); }
        }

        public DeviceProtectionStatus DeviceProtectionStatus
        {
            get { return Get(defaultValue: DeviceProtectionStatus.NotEnabled); }
            private set { Set(value); }
        }

        public string ScheduledScanSummaryText
        {
            get { return Get<string>(); }
            private set { Set(value); }
        }

        public string NextScanType
        {
            get { return Get<string>(); }
            private set { Set(value); }
        }

        public DateTime? NextScanTime
        {
            get { return Get<DateTime?>(); }
            private set { Set(value); }
        }

        public ICommand StartManualScanCommand
        {
            get
            {
                return _startManualScanCommand ??= new DelegateCommand(() =>
                {
                    _ = OpenScanTypeDialogAsync().FireAndForgetSafeAsync(ex => _logger.LogError(ex, "Failed to open the manual scan dialog."));
                }, () => !IsScanInProgress && IsSystemScanFeatureActive && !IsAgentUpdateFailed && !IsAntivirusCheckInProgress)
                    .ObservesProperty(() => IsScanInProgress)
                    .ObservesProperty(() => IsSystemScanFeatureActive)
                    .ObservesProperty(() => IsAgentUpdateFailed)
                    .ObservesProperty(() => IsAntivirusCheckInProgress);
            }
        }

        public ICommand StartNextScanCommand
        {
            get
            {
                return _startNextScanCommand ??= new DelegateCommand(() =>
                {
                    _ = OpenAddScheduleDialogAsync().FireAndForgetSafeAsync(ex => _logger.LogError(ex, "Failed to open the add-schedule dialog."));
                }, () => !IsAgentUpdateFailed && !IsAntivirusCheckInProgress)
                    .ObservesProperty(() => IsAgentUpdateFailed)
                    .ObservesProperty(() => IsAntivirusCheckInProgress);
            }
        }

        public bool IsScheduleScanReminderVisible
        {
            get => Get<bool>();
            private set => Set(value);
        }

        public ThreatProtectionDefinitionStatusViewModel DefinitionStatusViewModel
        {
            get => _definitionStatusViewModel;
        }

        // Antivirus onboarding modal — see TryShowAntivirusOnboarding / OnManagedProductStatusChanged for
        // how this is armed and when it is allowed to appear.
        public bool IsAntivirusOnboardingVisible
        {
            get => Get<bool>();
            set => Set(value);
        }

        public bool IsAntivirusCheckInProgress
        {
            get => Get<bool>();
            private set => Set(value);
        }

        // Onboarding CTAs.
        public ICommand AntivirusOnboardingScanNowCommand
        {
            get
            {
                return _antivirusOnboardingScanNowCommand ??= new DelegateCommand(() =>
                {
                    IsAntivirusOnboardingVisible = false;
                    _ = OpenScanTypeDialogAsync().FireAndForgetSafeAsync(ex => _logger.LogError(ex, "Failed to open the manual scan dialog from the onboarding modal."));
                });
            }
        }

        public ICommand AntivirusOnboardingAddScheduleCommand
        {
            get
            {
                return _antivirusOnboardingAddScheduleCommand ??= new DelegateCommand(() =>
                {
                    IsAntivirusOnboardingVisible = false;
                    _ = OpenAddScheduleDialogAsync().FireAndForgetSafeAsync(ex => _logger.LogError(ex, "Failed to open the add-schedule dialog from the onboarding modal."));
                });
            }
        }

        public ICommand AntivirusOnboardingCloseCommand
        {
            get { return _antivirusOnboardingCloseCommand ??= new DelegateCommand(() => IsAntivirusOnboardingVisible = false); }
        }

        // Device-protection settings are shown as a right-side overlay.
        public bool IsSettingsOverlayVisible
        {
            get => Get<bool>();
            set => Set(value);
        }

        public ICommand CloseSettingsOverlayCommand
        {
            get { return _closeSettingsOverlayCommand ??= new DelegateCommand(() => IsSettingsOverlayVisible = false); }
        }

        public ICommand OpenDeviceProtectionCommand
        {
            get
            {
                return _openDeviceProtectionCommand ??= new DelegateCommand(() =>
                {
                    var targetTab = DeviceProtectionStatus == DeviceProtectionStatus.Full && HasEnabledScheduledScan
                        ? ScreenTab.ThreatProtectionDeviceProtection
                        : ScreenTab.ThreatProtectionActivities;
                    _aggregator
                        .GetEvent<PubSubEvent<(ScreenType source, ScreenTab tab, object parameters)>>()
                        .Publish((ScreenType.ThreatProtectionPro, targetTab, null));
                });
            }
        }

        public ICommand OpenRealTimeThreatsCommand
        {
            get
            {
                return _openRealTimeThreatsCommand ??= new DelegateCommand(() =>
                {
                    var targetTab = IsRealTimeProtectionFull
                        ? ScreenTab.ThreatProtectionDeviceProtection
                        : ScreenTab.ThreatProtectionActivities;
                    _aggregator
                        .GetEvent<PubSubEvent<(ScreenType source, ScreenTab tab, object parameters)>>()
                        .Publish((ScreenType.ThreatProtectionPro, targetTab, null));
                });
            }
        }

        public ICommand OpenMostRecentScanReportCommand
        {
            get
            {
                return _openMostRecentScanReportCommand ??= new DelegateCommand(OpenMostRecentScanReport);
            }
        }

        public ICommand CancelManualScanCommand
        {
            get
            {
                return _cancelManualScanCommand ??= new DelegateCommand(() =>
                {
                    var title = IsScheduledScanInProgress
                        ? Strings.CancelScheduledScanTitle
                        : Strings.CancelManualScanTitle;

                    var actions = new List<DialogActionEx>
                    {
                        DialogActionHelper.CreateActionButton(
                            Strings.No,
                            ButtonResult.No,
                            ResourceHelper.CancelButton,
                            null,
                            true),
                        DialogActionHelper.CreateActionButton(
                            buttonText: Strings.Yes,
                            value: ButtonResult.Yes,
                            style: ResourceHelper.GetStyle("BusySecondaryButton"),
                            isDefault: true,
                            action: async () =>
                            {
                                var scanIdToStop = _activeScanId;
                                _logger.LogInformation("[ScanRouting] Scan cancellation requested by user. ScanId={ScanId}.", scanIdToStop);
                                var stopped = await _webProtectionService.StopScanAsync(scanIdToStop);
                                if (stopped)
                                {
                                    ClearActiveScanState(scanIdToStop);
                                    _aggregator
                                        .GetEvent<PubSubEvent<(ManualScanAction, string, ScanType, string)>>()
                                        .Publish((ManualScanAction.Stopped, scanIdToStop, ScanType.None, null));
                                }
                                else
                                {
                                    // Agent did not acknowledge — keep the bar visible, the next
                                    // scan event (or completion) will clear it.
                                    _logger.LogWarning("[ScanRouting] Scan stop request was not acknowledged by agent. ScanId={ScanId}.", scanIdToStop);
                                }
                                return stopped;
                            })
                    };

                    _dialogService.ShowExtendedDialog(title, Strings.CancelManualScanMessage, string.Empty, actions);
                });
            }
        }

        public DelegateCommand<ThreatProtectionSetting> ViewThreatsCommand
        {
            get
            {
                return _viewThreatsCommand ??= new DelegateCommand<ThreatProtectionSetting>((webProtectionSettings) =>
                {
                    var targetTab = webProtectionSettings.IsEnabled
                        ? ScreenTab.ThreatProtectionWebProtection
                        : ScreenTab.ThreatProtectionActivities;
                    _aggregator
                        .GetEvent<PubSubEvent<(ScreenType source, ScreenTab tab, object parameters)>>()
                        .Publish((ScreenType.ThreatProtectionPro, targetTab, webProtectionSettings.Type));
                });
            }
        }

        public ScanActivity ScanActivity
        {
            get { return Get<ScanActivity>(); }
            private set
            {
                Set(value);
                RaisePropertyChanged(nameof(IsManualScanInProgress));
                RaisePropertyChanged(nameof(IsScheduledScanInProgress));
            }
        }

        public bool IsScanInProgress
        {
            get { return Get<bool>(); }
            private set
            {
                Set(value);
                RaisePropertyChanged(nameof(IsManualScanInProgress));
                RaisePropertyChanged(nameof(IsScheduledScanInProgress));
            }
        }

        // Classified scans (manual vs scheduled) light up just one of these two flags — the surface
        // that owns the cancel button gates on it.
        public bool IsManualScanInProgress => IsScanInProgress && IsActiveScanManual;

        public bool IsScheduledScanInProgress => IsScanInProgress && !IsActiveScanManual;

        public bool IsRestartRequired
        {
            get { return Get<bool>(); }
            private set { Set(value); }
        }

        /// <summary>Whether this build is the rebranded Threat Protection Antivirus product.</summary>
        static bool IsAntivirusRebrandedBuild => Strings.ThreatProtectionPro == "Antivirus";

        // Whether the current scan is the user's manual scan: the classification latched ONCE per
        // scan (first event with a scan id) when there is one, otherwise the current manual-scan intent.
        bool IsActiveScanManual => _classifiedScanId != null ? _classifiedScanIsManual : _manualScanInProgress;

        void OnSettingsUpdated(ThreatProtectionSettingsType currentProtections)
        {
            RaisePropertyChanged(nameof(IsIncognitoModeOn));
            UpdateDeviceProtectionStatus();
        }

        void OnSystemScanFeatureStatusChanged(bool isActive) => UIHelper.RunOnDisplayThread(() => IsSystemScanFeatureActive = isActive);

        // Runs the shared antivirus-conflict check for the threat-protection launch surfaces.
        // Returns true when it is safe to proceed.
        async Task<bool> ConfirmAvConflictAsync()
        {
            IsAntivirusCheckInProgress = true;
            try
            {
                return await _antivirusConflictChecker.ConfirmAsync();
            }
            finally
            {
                IsAntivirusCheckInProgress = false;
            }
        }

        async Task OpenScanTypeDialogAsync()
        {
            // The installed agent cannot run on-demand scans after a failed update — surface the
            // compatibility state instead of opening the scan-type dialog.
            if (_compatibilityService.IsAgentUpdateFailed)
            {
                _logger.LogWarning("Ignoring the manual scan request: the Threat Protection agent update failed and the installed agent cannot run on-demand scans.");
                return;
            }

            DialogParameters parameters = new()
            {
                { "ScanNowMode", true }
            };

            if (!await ConfirmAvConflictAsync())
                return;

            // Intent flips to true only once the user gets past the AV gate and is actually shown
            // the scan-type dialog.
            _manualScanInProgress = true;
            _logger.LogInformation("[ScanRouting] Manual scan dialog opened; _manualScanInProgress=true.");

            _dialogService.ShowDialog(nameof(AddScheduledScanDialogView), parameters, result =>
            {
                if (result?.Result != ButtonResult.OK)
                {
                    _manualScanInProgress = false;
                    _activeScanFolderPath = null;
                    _logger.LogInformation("[ScanRouting] Manual scan dialog cancelled; _manualScanInProgress=false.");
                    RaisePropertyChanged(nameof(IsManualScanInProgress));
                    RaisePropertyChanged(nameof(IsScheduledScanInProgress));
                    return;
                }

                // Remember the scan id synchronously, so events already queued behind us on
                // the UI thread (the immediate agent broadcast) can be attributed to this
                // scan instead of being labelled as scheduled.
                if (result.Parameters != null &&
                    result.Parameters.TryGetValue<string>("ScanId", out var scanId) &&
                    !string.IsNullOrEmpty(scanId))
                {
                    _activeScanId = scanId;
                    _manualScanId = scanId;
                    _classifiedScanId = scanId;
                    _classifiedScanIsManual = true;
                    result.Parameters.TryGetValue<string>("ScanTypeLabel", out var typeLabel);
                    ActiveScanTypeLabel = typeLabel;
                    result.Parameters.TryGetValue<ScanType>("ScanType", out _activeScanType);
                    result.Parameters.TryGetValue<string>("StartedScanFolderPath", out var folderPath);
                    _activeScanFolderPath = folderPath;
                    _logger.LogInformation("[ScanRouting] Manual scan started. ScanId={ScanId}, TypeLabel={TypeLabel}.", scanId, ActiveScanTypeLabel);

                    // Tell sibling Scan-Now surfaces this scan is theirs too, so they show
                    // the cancel button instead of the "Scan Now" affordance.
                    _aggregator
                        .GetEvent<PubSubEvent<(ManualScanAction, string, ScanType, string)>>()
                        .Publish((ManualScanAction.Started, scanId, _activeScanType, folderPath));

                    // Reset ScanActivity so the cancel surface shows immediately with no progress
                    // yet; the agent's first real broadcast replaces it.
                    ScanActivity = null;

                    IsScanInProgress = true;
                }
                else
                {
                    _manualScanInProgress = false;
                    _logger.LogWarning("[ScanRouting] Manual scan dialog returned OK without a scan id; _manualScanInProgress=false.");
                    RaisePropertyChanged(nameof(IsManualScanInProgress));
                    RaisePropertyChanged(nameof(IsScheduledScanInProgress));
                }
            });
        }

        void OnManualScanEvent((ManualScanAction action, string scanId, ScanType type, string scanFolderPath) args)
        {
            switch (args.action)
            {
                case ManualScanAction.IntentMarked:
                    OnManualScanIntentChanged(isIntended: true);
                    break;
                case ManualScanAction.IntentWithdrawn:
                    OnManualScanIntentChanged(isIntended: false);
                    break;
                case ManualScanAction.Started:
                    OnManualScanStartedElsewhere((args.scanId, args.type, args.scanFolderPath));
                    break;
                case ManualScanAction.Stopped:
                    OnScanStoppedElsewhere(args.scanId);
                    break;
            }
        }

        // A scan was cancelled on another screen. Mirror the cleanup the local cancel path
        // performs — clear the in-progress state so this surface's cancel button and progress
        // flip off promptly. ManualScanAction.Stopped is only published once the stop was
        // acknowledged, and carries the scan id so this ignores a stop that belongs to a scan
        // another screen has since replaced.
        void OnScanStoppedElsewhere(string scanId)
        {
            if (!IsScanInProgress) return;
            if (!string.IsNullOrEmpty(scanId)
                && !string.IsNullOrEmpty(_activeScanId)
                && !string.Equals(scanId, _activeScanId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ClearActiveScanState(string.IsNullOrEmpty(scanId) ? _activeScanId : scanId);
        }

        void OnManualScanIntentChanged(bool isIntended)
        {
            if (isIntended)
            {
                _manualScanInProgress = true;
                _logger.LogInformation("[ScanRouting] Manual scan intent received from another screen; _manualScanInProgress=true.");
                return;
            }

            _manualScanInProgress = false;
            _activeScanFolderPath = null;
            _logger.LogInformation("[ScanRouting] Manual scan intent withdrawn by another screen; _manualScanInProgress=false.");
            RaisePropertyChanged(nameof(IsManualScanInProgress));
            RaisePropertyChanged(nameof(IsScheduledScanInProgress));
        }

        void OnManualScanStartedElsewhere((string scanId, ScanType type, string scanFolderPath) info)
        {
            // Same scan already tracked here (we initiated it directly) — nothing to do.
            if (!string.IsNullOrEmpty(info.scanId)
                && string.Equals(_manualScanId, info.scanId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Drop late re-broadcasts of a scan that has already terminated. Without this, a
            // delayed scan-started event would re-mark the VM as having a manual scan in
            // progress on a scan it had already finished, keeping the cancel button visible
            // until the next activity event arrived.
            if (!string.IsNullOrEmpty(info.scanId) && _terminatedScanIds.Contains(info.scanId))
            {
                _logger.LogInformation("[ScanRouting] Ignoring scan-started broadcast for already-terminated scan. ScanId={ScanId}.", info.scanId);
                return;
            }

            _activeScanId = info.scanId;
            _manualScanId = info.scanId;
            _manualScanInProgress = true;
            if (!string.IsNullOrEmpty(info.scanId))
            {
                _classifiedScanId = info.scanId;
                _classifiedScanIsManual = true;
            }
            _activeScanType = info.type;
            ActiveScanTypeLabel = ScanTypeLabel(info.type);
            _activeScanFolderPath = info.scanFolderPath;
            _logger.LogInformation("[ScanRouting] Manual scan started on another screen. ScanId={ScanId}, Kind={Kind}.", info.scanId, info.type);

            // Seed the progress display so the user sees 0% before the first agent
            // progress event arrives.
            ScanActivity = null;

            IsScanInProgress = true;
        }

        async Task OpenAddScheduleDialogAsync()
        {
            // The installed agent cannot take a new schedule while broken — surface the compatibility
            // state instead of opening the add-schedule dialog.
            if (_compatibilityService.IsAgentUpdateFailed)
            {
                _logger.LogWarning("Ignoring the add-schedule request: the Threat Protection agent update failed and the installed agent cannot take a new schedule.");
                return;
            }

            if (!await ConfirmAvConflictAsync())
                return;

            _dialogService.ShowDialog(nameof(AddScheduledScanDialogView), new DialogParameters(), result =>
            {
                if (result?.Result == ButtonResult.OK)
                {
                    _aggregator.GetEvent<ScheduledScansChangedEvent>().Publish();
                }
            });
        }

        void OnTabSelected((ScreenType source, ScreenTab tab, object parameters) eventData)
        {
            // Track whether the Activity tab is the visible one.
            _isActivityTabActive = eventData.tab == ScreenTab.ThreatProtectionActivities;
            if (_isActivityTabActive)
            {
                TryShowAntivirusOnboarding();
            }

            if (eventData.tab == ScreenTab.ThreatProtectionSettings)
            {
                if (!IsSettingsOverlayVisible)
                {
                    _aggregator?.GetEvent<NarratorEvent>().Publish(Strings.AntivirusSettings);
                }
                IsSettingsOverlayVisible = true;
            }
            else if (!_isActivityTabActive)
            {
                IsSettingsOverlayVisible = false;
            }
        }

        // ---------------------------------------------------------------------
        // Antivirus onboarding
        // ---------------------------------------------------------------------

        void OnManagedProductStatusChanged(object sender, ProductStatusChangedEventArgs e)
        {
            var status = e?.StatusInfo;
            if (status == null)
                return;

            // Arm only when Threat Protection is NotInstalled — i.e. ahead of a fresh install.
            if (status.Status == InstallationStatusType.NotInstalled)
            {
                _awaitingOnboardingTrigger = true;
                return;
            }

            // The product is present once a download/install completes — either a first-time install or
            // an update.
            bool isInstallingOrUpdating = status.CurrentAction == RequestAction.Install || status.CurrentAction == RequestAction.Update;
            bool isInstalledNow = status.Status == InstallationStatusType.Installed && isInstallingOrUpdating;
            if (!isInstalledNow || !_awaitingOnboardingTrigger)
                return;

            // The first install/update after a NotInstalled baseline graduates the VM into generating
            // the onboarding experience. On the rebranded antivirus build it is persisted as pending;
            // settings work is marshalled onto the display thread.
            _awaitingOnboardingTrigger = false;
            if (!IsAntivirusRebrandedBuild)
                return;

            UIHelper.RunOnDisplayThread(() =>
            {
                _settingsManager.Settings.PendingAntivirusOnboarding = true;
                _settingsManager.Save();
            });
        }

        void OnCompatibilityStateChanged()
        {
            UIHelper.RunOnDisplayThread(RefreshAgentUpdateState);
        }

        void RefreshAgentUpdateState()
        {
            IsAgentUpdateFailed = _compatibilityService.IsAgentUpdateFailed;
        }

        void DetermineThirdPartyAntivirusPresence()
        {
            _ = Task.Run(async () =>
            {
                bool present;
                try
                {
                    var installed = await _antivirusConflictChecker.GetInstalledAntivirusAsync();
                    present = installed.Length > 0;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to query installed antivirus for onboarding suppression; assuming none present.");
                    present = false;
                }

                UIHelper.RunOnDisplayThread(() =>
                {
                    _thirdPartyAntivirusPresent = present;
                    TryShowAntivirusOnboarding();
                });
            });
        }

        void TryShowAntivirusOnboarding()
        {
            // Preconditions: not already up, the Activities tab visible, a pending onboarding handoff,
            // no detected third-party antivirus, an active agent and no failed agent update.
            if (IsAntivirusOnboardingVisible || !_isActivityTabActive || !_settingsManager.Settings.PendingAntivirusOnboarding || _webProtectionService.AgentStatus != AgentServiceStatus.Running || _thirdPartyAntivirusPresent != false || _compatibilityService.IsAgentUpdateFailed)
                return;

            // When minimized, show the tray notification first; on window restore the
            // one-shot window hook brings the modal up in place.
            if (ApplicationUIHelper.IsApplicationMinimized())
            {
                if (!_onboardingNotificationShown)
                {
                    _onboardingNotificationShown = true;
                    NotificationIcon.ShowImmediate(
                        Strings.AntivirusModelNotificationTitle,
                        Strings.AntivirusModalNotification,
                        System.Windows.Forms.ToolTipIcon.Info,
                        () =>
                        {
                            // Restore, then focus the Antivirus → Activity tab so the tray notification
                            // deep-links to the onboarding experience.
                            WindowHelper.ShowWindow();
                            _aggregator
                                .GetEvent<PubSubEvent<(ScreenType source, ScreenTab tab, object parameters)>>()
                                .Publish((ScreenType.ThreatProtectionPro, ScreenTab.ThreatProtectionActivities, null));
                        });
                }
                SubscribeToWindowRestore();
                return;
            }

            // The window is already active. Consume the handoff decision, then show the experience.
            _settingsManager.Settings.PendingAntivirusOnboarding = false;
            _settingsManager.Save();
            IsAntivirusOnboardingVisible = true;
        }

        void SubscribeToWindowRestore()
        {
            if (_windowRestoreHooked)
                return;

            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow == null)
                return;

            _windowRestoreHooked = true;
            mainWindow.StateChanged += OnMainWindowStateChanged;
        }

        void OnMainWindowStateChanged(object sender, EventArgs e)
        {
            if (sender is not Window window || window.WindowState == WindowState.Minimized)
                return;

            // One-shot: unsubscribe and retry the onboarding now that the window is restored.
            window.StateChanged -= OnMainWindowStateChanged;
            _windowRestoreHooked = false;
            TryShowAntivirusOnboarding();
        }

        void OnScanActivityReceived(ScanActivity scanActivity)
        {
            if (scanActivity == null)
            {
                return;
            }

            UIHelper.RunOnDisplayThread(() =>
                {
                    // Drop late re-broadcasts of a scan we have already finished. Without this the
                    // cancel button or ScanActivity could be reattached to a dead scan.
                    if (!string.IsNullOrEmpty(scanActivity.ScanId) && _terminatedScanIds.Contains(scanActivity.ScanId))
                    {
                        _logger.LogInformation("[ScanRouting] Ignoring activity for terminated scan. ScanId={ScanId}, Status={Status}.", scanActivity.ScanId, scanActivity.Status);
                        return;
                    }

                    // Discard "scan skipped" signals for scheduled scan occurrences; they must not
                    // clear _activeScanId or flip IsScanInProgress.
                    if (scanActivity.Status == ScanStatus.Skipped)
                    {
                        _logger.LogInformation("[ScanRouting] Ignoring skipped scheduled scan occurrence. ScanId={ScanId}.", scanActivity.ScanId);
                        return;
                    }

                    // Classify ONCE per scan — the first event carrying its id — and latch the
                    // result for every later event of that scan. A scan counts as manual only when
                    // its event is not Schedule-typed and either the manual-scan intent is set or
                    // no schedule exists at all.
                    bool eventHasScanId = !string.IsNullOrEmpty(scanActivity.ScanId);
                    bool needsClassification = _classifiedScanId == null
                        || (eventHasScanId && !string.Equals(_classifiedScanId, scanActivity.ScanId, StringComparison.OrdinalIgnoreCase));
                    if (needsClassification)
                    {
                        bool eventTypeIsManual = scanActivity.Type != MELVINIX.ThreatProtection.Enums.ScanType.Scheduled;
                        bool noScheduledState = ScheduledScansCount == 0 && !NextScanTime.HasValue;
                        _classifiedScanIsManual = eventTypeIsManual && (_manualScanInProgress || noScheduledState);
                        if (eventHasScanId)
                            _classifiedScanId = scanActivity.ScanId;
                    }

                    bool isManualScan = IsActiveScanManual;
                    ScanActivity = scanActivity;
                    _logger.Log(scanActivity.Status == ScanStatus.InProgress ? LogLevel.Debug : LogLevel.Information,
                        "[ScanRouting] Scan activity: EventScanId={EventScanId}, ManualScanId={ManualScanId}, _manualScanInProgress={ManualFlag}, Status={Status}, Percent={Percent}, Scanned={Scanned} => Classified={Classified}.",
                        scanActivity.ScanId, _manualScanId, _manualScanInProgress, scanActivity.Status, scanActivity.ScanPercent, scanActivity.ScannedCount,
                        isManualScan ? "Manual" : "Scheduled");

                    if (scanActivity.RebootRequired)
                    {
                        IsRestartRequired = true;
                    }

                    // A Completed event with no progress (Percent=0, Scanned=0) while a scan is
                    // still in progress is treated as spurious and ignored, so the real terminal
                    // event (or the next activity tick) settles the state instead.
                    bool isSpuriousCompleted =
                        scanActivity.Status == ScanStatus.Completed &&
                        scanActivity.ScanPercent == 0 &&
                        scanActivity.ScannedCount == 0 &&
                        IsScanInProgress;
                    if (isSpuriousCompleted)
                    {
                        _logger.LogWarning("[ScanRouting] Ignoring spurious Completed (Percent=0, Scanned=0) for in-progress scan. ScanId={ScanId}.", scanActivity.ScanId);
                        return;
                    }

                    bool isCompleted = scanActivity.Status == ScanStatus.Completed;
                    bool isProgressCompleted = isCompleted || scanActivity.ScanPercent >= 100;
                    bool isCancelled = scanActivity.Status == ScanStatus.Stopped;
                    bool isError = scanActivity.Status == ScanStatus.Failed;

                    if (isProgressCompleted || isCancelled || isError)
                    {
                        if (isProgressCompleted)
                        {
                            UpdateMostRecentScan(scanActivity, !isManualScan);
                        }
                        _logger.LogInformation("[ScanRouting] Scan ended ({Classified}). ScanId={ScanId}, Status={Status}. Clearing in-progress state.",
                            isManualScan ? "Manual" : "Scheduled", scanActivity.ScanId, scanActivity.Status);

                        ClearActiveScanState(scanActivity.ScanId);

                        if (!isManualScan)
                        {
                            RefreshNextScanAfterScheduledScan();
                        }
                    }
                    else
                    {
                        // Progress event - scan in progress
                        _activeScanId = scanActivity.ScanId;
                        _activeScanStartTime ??= scanActivity.Timestamp;

                        // Snapshot the latest non-zero progress counts so a terminal event that
                        // arrives with both fields cleared can still record the scan with the
                        // counts the user actually saw.
                        if (scanActivity.ScannedCount > 0 || scanActivity.ScanPercent > 0)
                        {
                            _activeScanLastScannedCount = scanActivity.ScannedCount;
                            _activeScanLastDetectedCount = scanActivity.DetectedCount;
                        }

                        IsScanInProgress = true;
                    }
                }
            );
        }

        void ClearActiveScanState(string scanId)
        {
            RememberTerminatedScan(scanId);
            _activeScanId = null;
            _manualScanId = null;
            _manualScanInProgress = false;
            _classifiedScanId = null;
            ActiveScanTypeLabel = null;
            _activeScanLastScannedCount = 0;
            _activeScanLastDetectedCount = 0;
            _activeScanStartTime = null;
            _activeScanFolderPath = null;
            IsScanInProgress = false;
        }

        void RememberTerminatedScan(string scanId)
        {
            if (string.IsNullOrEmpty(scanId))
            {
                return;
            }
            if (!_terminatedScanIds.Add(scanId))
            {
                return;
            }
            _terminatedScanIdOrder.Enqueue(scanId);
            if (_terminatedScanIdOrder.Count > MaxTerminatedScanIds)
            {
                _terminatedScanIds.Remove(_terminatedScanIdOrder.Dequeue());
            }
        }

        void UpdateMostRecentScan(ScanActivity scanActivity, bool isScheduled)
        {
            MostRecentScanTrigger = isScheduled ? ScanTriggerType.Scheduled : ScanTriggerType.Manual;
            MostRecentScanType = isScheduled
                              ? (NextScanType ?? MostRecentScanType)
                              : (ActiveScanTypeLabel ?? MostRecentScanType);
            _mostRecentScanType = isScheduled
                                  ? (_nextScanModelType ?? _mostRecentScanType)
                                  : _activeScanType;
            _mostRecentScanId = scanActivity.ScanId;

            MostRecentDetectedCount = scanActivity.DetectedCount > 0 ? scanActivity.DetectedCount : _activeScanLastDetectedCount;
            MostRecentScannedCount = scanActivity.ScannedCount > 0 ? scanActivity.ScannedCount : _activeScanLastScannedCount;
            MostRecentScanDate = scanActivity.Timestamp;
            _mostRecentScanStartDate = _activeScanStartTime;
            _mostRecentScanStatus = (scanActivity.Status == ScanStatus.Stopped)
                ? ScanHistoryStatus.Failed
                : ScanHistoryStatus.Completed;
            _mostRecentScanFolderPath = isScheduled ? null : _activeScanFolderPath;
            HasMostRecentScan = true;
        }

        // Seeds _mostRecentScanType / _mostRecentScanId / MostRecentDetectedCount / MostRecentScannedCount
        // / MostRecentScanDate from the agent's own scan-record history, so the tile and the
        // report dialog show the right data after a fresh app launch. Skips when the in-memory
        // snapshot has already been populated by OnScanActivityReceived so a fresh in-session scan
        // is never overwritten with stale history.
        void InitializeMostRecentScanFromHistory()
        {
            if (HasMostRecentScan) return;

            var latest = _webProtectionService.ScanHistory
                .Where(record => record.Status == ScanHistoryStatus.Completed)
                .OrderByDescending(record => record.EndedAt ?? record.StartedAt)
                .FirstOrDefault();

            if (latest is null) return;

            MostRecentScanTrigger = latest.Origin == MELVINIX.ThreatProtection.Enums.ScanType.Scheduled ? ScanTriggerType.Scheduled : ScanTriggerType.Manual;
            _mostRecentScanType = MapScanKind(latest.Kind);
            MostRecentScanType = ScanTypeLabel(_mostRecentScanType) ?? MostRecentScanType;
            _mostRecentScanId = latest.ScanId;
            MostRecentDetectedCount = latest.DetectionCount;
            MostRecentScannedCount = latest.ScannedCount;
            MostRecentScanDate = latest.EndedAt ?? latest.StartedAt;
            HasMostRecentScan = true;
        }

        ScanType MapScanKind(ScanKind kind) => kind switch
        {
            ScanKind.Full => ScanType.Full,
            ScanKind.Custom => ScanType.Folder,
            _ => ScanType.Quick,
        };

        // Opens the same DeviceScanReportDialog that the Device Protection history uses. The
        // DeviceScanItem is built from the cached most-recent-scan snapshot when the agent-side
        // history has no matching record yet (e.g. an in-session scan).
        void OpenMostRecentScanReport()
        {
            if (!HasMostRecentScan)
            {
                return;
            }

            var matchedRecord = string.IsNullOrEmpty(_mostRecentScanId)
                ? null
                : _webProtectionService.ScanHistory.FirstOrDefault(r => string.Equals(r.ScanId, _mostRecentScanId, System.StringComparison.OrdinalIgnoreCase));

            var scanItem = matchedRecord is not null ? matchedRecord.ToDeviceScanItem() : BuildMostRecentScanItemFromSnapshot();

            DialogParameters dialogParameters = new()
            {
                { "Scan", scanItem }
            };

            _dialogService.ShowDialog(nameof(DeviceScanReportView), dialogParameters, _ => { });
        }

        DeviceScanItem BuildMostRecentScanItemFromSnapshot()
        {
            var baseTag = MostRecentScanTrigger == ScanTriggerType.Scheduled ? ScanType.Scheduled : ScanType.Manual;
            // The folder path comes from the captured snapshot.
            var folderPath = _mostRecentScanFolderPath;
            // For a scheduled folder scan, resolve the path from the schedule store instead.
            if (string.IsNullOrEmpty(folderPath) && _mostRecentScanType == ScanType.Folder && MostRecentScanTrigger == ScanTriggerType.Scheduled)
            {
                folderPath = _webProtectionService.ResolveScheduledFolderPath(_mostRecentScanId);
            }
            var folderTag = (_mostRecentScanType == ScanType.Folder && !string.IsNullOrEmpty(folderPath))
                ? new DeviceScanTag(ScanType.Folder, System.IO.Path.GetFileName(folderPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)))
                : new DeviceScanTag(_mostRecentScanType);

            return new DeviceScanItem
            {
                UniqueId = _mostRecentScanId,
                AgentScanId = _mostRecentScanId,
                TitleKey = nameof(Strings.DeviceScan),
                Timestamp = _mostRecentScanStartDate ?? MostRecentScanDate ?? System.TimeProvider.System.GetLocalNow().LocalDateTime,
                EndTimestamp = MostRecentScanDate,
                Status = _mostRecentScanStatus,
                ScanType = DeviceScanType.DeviceScan,
                Tags = new[] { new DeviceScanTag(baseTag), folderTag },
                BlockedCount = (int)MostRecentDetectedCount,
                ScannedCount = (int)MostRecentScannedCount
            };
        }

        void UpdateDeviceProtectionStatus()
        {
            // Real-time protection is read from the agent's own snapshot so the summary surfaces
            // the actual on/off state.
            var realTimeSettings = _webProtectionService.RealTimeProtectionSettings;

            bool isRealTimeFull = realTimeSettings.All(setting => setting.IsEnabled);
            bool isRealTimeAny = realTimeSettings.Any(setting => setting.IsEnabled);
            // Device protection only counts as full when BOTH conditions hold: at least one scheduled
            // scan is configured AND real-time protection is fully on. The summary lets the user
            // see which condition is missing.
            var hasScheduledScan = ScheduledScansCount > 0;

            IsRealTimeProtectionFull = isRealTimeFull;
            IsRealTimeProtectionActive = isRealTimeAny;
            IsRealTimeProtectionPartial = isRealTimeAny && !isRealTimeFull;

            if (isRealTimeFull && hasScheduledScan)
            {
                DeviceProtectionStatus = DeviceProtectionStatus.Full;
            }
            else if (!isRealTimeAny && !hasScheduledScan)
            {
                DeviceProtectionStatus = DeviceProtectionStatus.NotEnabled;
            }
            else
            {
                DeviceProtectionStatus = DeviceProtectionStatus.Partial;
            }

            ScheduledScanSummaryText = DeviceProtectionStatus == DeviceProtectionStatus.Full
                ? Strings.FullActiveProtectionMonitoringOff
                : hasScheduledScan
                    ? FormatScheduledScansSummary(ScheduledScansCount)
                    : Strings.NoScheduledScan;
        }

        string FormatScheduledScansSummary(int count)
        {
            // The singular form falls back to the plural one where the resource is missing.
            var pattern = count == 1
                ? Strings.ResourceManager.GetString("ScansScheduledSingular") ?? Strings.ScansScheduled
                : Strings.ScansScheduled;
            return string.Format(pattern, count);
        }

        (string Prefix, string Suffix) SplitScannedUrlFormat()
        {
            var format = Strings.ResourceManager.GetString("TotalScansFormat") ?? "{0}";
            const string placeholder = "{0}";
            var index = format.IndexOf(placeholder, System.StringComparison.Ordinal);
            if (index < 0)
            {
                return (string.Empty, format);
            }
            return (format.Substring(0, index), format.Substring(index + placeholder.Length));
        }

        void OnDailyScanCountsUpdated(ScanResult[] scanResults)
        {
            if (scanResults == null || scanResults.Length == 0)
            {
                return;
            }

            var totalScanCount = scanResults.Sum(stat => stat.ScanCount);
            AddOrUpdateScanHistory(System.TimeProvider.System.GetLocalNow().Date, totalScanCount);
        }

        ChartDataPoint[] GenerateScanHistoryDates()
        {
            var today = System.TimeProvider.System.GetLocalNow().Date;
            var startDay = -(TotalDays - 1); // 29 days before today + today = 30 days total

            return Enumerable.Range(startDay, TotalDays)
                .Select(index => new ChartDataPoint
                {
                    Label = today.AddDays(index)
                })
                .ToArray();
        }

        void OnScanStatsLoaded(Tpservices.ScanSummary summary)
        {
            if (summary?.Report == null)
            {
                _logger.LogInformation("OnScanStatsLoaded: Invalid summary report. {report}", summary?.Report);
                return;
            }

            // Transform scan statistics into chart data
            try
            {
                // Group statistics by local date
                var scanHistoryData = summary.Report
                    .GroupBy(statistic => Activity.ToLocalDateTime(statistic.Date))
                    .Select(group => new
                    {
                        Date = group.Key,
                        TotalScanCount = group.Sum(report => report.Stats.Sum(stat => stat.Value.ScanCount))
                    });

                // Stop at the first entry whose date falls outside the 30-day window; the
                // remaining entries are discarded.
                const int RetentionWindowDays = TotalDays - 1;
                var minAllowedDate = System.TimeProvider.System.GetLocalNow().Date.AddDays(-RetentionWindowDays);
                foreach (var scanHistoryDate in scanHistoryData)
                {
                    if (scanHistoryDate.Date < minAllowedDate)
                    {
                        _logger.LogDebug($"Excluding statistics for {scanHistoryDate.Date} as it falls outside retention window ");
                        break;
                    }

                    AddOrUpdateScanHistory(scanHistoryDate.Date, scanHistoryDate.TotalScanCount);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while processing scan summary data");
            }
        }

        void AddOrUpdateScanHistory(DateTime date, long totalValue)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                var existingPoint = ScanHistory.FirstOrDefault(dp => dp.Label is DateTime dateTime && dateTime.Date == date.Date);

                if (existingPoint is not null)
                {
                    existingPoint.Value = totalValue;
                }
                else
                {
                    ScanHistory.Add(new ChartDataPoint { Label = date, Value = totalValue });

                    // Ensure the chart has only 30 days of data
                    if (ScanHistory.Count > TotalDays)
                    {
                        ScanHistory.RemoveAt(0);
                    }
                }

                TotalScannedUrl = ScanHistory.Sum(point => point.Value);
                ChartRefreshCommand?.Execute(null);
            }
            );
        }

        void OnScheduledScansCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UIHelper.RunOnDisplayThread(UpdateScheduledScanInfo);
        }

        async void OnScheduledScansChanged()
        {
            try
            {
                // The user just modified the schedule, so refresh the scheduled scan info before
                // updating "Next scan:" and the scheduled scan count.
                await _webProtectionService.RefreshScheduledScanInfoAsync().ConfigureAwait(false);
                UIHelper.RunOnDisplayThread(UpdateScheduledScanInfo);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to refresh scheduled scan info after a schedule change.");
            }
        }

        async void RefreshNextScanAfterScheduledScan()
        {
            try
            {
                await _webProtectionService.RefreshScheduledScanRuntimeInfoAsync().ConfigureAwait(false);
                UIHelper.RunOnDisplayThread(UpdateScheduledScanInfo);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to refresh scheduled scan info after a scheduled scan ended.");
            }
        }

        void UpdateScheduledScanInfo()
        {
            var info = _webProtectionService.ScheduledScanInfo;
            ScheduledScansCount = _webProtectionService.ScheduledScans?.Count ?? 0;
            HasEnabledScheduledScan = _webProtectionService.ScheduledScans?.Any(scan => scan.Enabled) == true;

            // Derive the next scan from the agent's next pending scheduled occurrence, and its type
            // from the schedule that occurrence belongs to.
            var next = info?.Next;
            // actualfireat takes precedence over at when present: for a scheduled run delayed
            // past its planned time, it carries the real fire time.
            var nextScanAtUnix = next is not null
                ? (next.HasActualFireAt && next.ActualFireAt > 0 ? next.ActualFireAt : next.At)
                : (long?)null;
            NextScanTime = nextScanAtUnix.HasValue
                ? Activity.ToLocalDateTime(nextScanAtUnix.Value)
                : (DateTime?)null;
            _nextScanModelType = ResolveScheduledScanType(next);
            NextScanType = ScanTypeLabel(_nextScanModelType);
            _logger.LogDebug("[ScheduledScan] Next scan: {NextScanTime:yyyy-MM-dd HH:mm} ({NextScanType}), AtUnix={AtUnix}, Culture={Culture}, TimeFormat={TimeFormat}",
                NextScanTime, NextScanType, nextScanAtUnix,
                System.Globalization.CultureInfo.CurrentCulture.Name, Strings.ThreatTimestampFormat);

            // Refresh dependent status: DeviceProtectionStatus depends on the scheduled scan count
            // together with the real-time setting snapshot.
            UpdateDeviceProtectionStatus();
            UpdateScheduleScanReminder();
        }

        // Shows the schedule-scan reminder banner only while no scheduled scan has ever been added,
        // there are no schedules, no next-scan time is known and the agent is active. Once a schedule
        // or next-scan time is seen, that is remembered and the banner stays hidden.
        void UpdateScheduleScanReminder()
        {
            if (_settingsManager.Settings.HasScheduledScanBeenAdded)
            {
                IsScheduleScanReminderVisible = false;
                return;
            }

            if (ScheduledScansCount > 0 || NextScanTime.HasValue)
            {
                _settingsManager.Settings.HasScheduledScanBeenAdded = true;
                _settingsManager.Save();
                IsScheduleScanReminderVisible = false;
                return;
            }

            IsScheduleScanReminderVisible = _webProtectionService.AgentStatus == AgentServiceStatus.Running;
        }

        // Maps the agent's scan-instance id back to its source schedule so we can render the
        // schedule's actual type (FULL / QUICK / FOLDER) rather than always defaulting to Quick.
        // Returns null when the instance has no id or the id doesn't match any known schedule;
        // ScanTypeLabel(null) yields null, which the UI treats as "no scheduled scan type known".
        ScanType? ResolveScheduledScanType(Tpservices.ScheduledScanInstance instance)
        {
            var scans = _webProtectionService.ScheduledScans;
            if (instance?.Id is null || scans is null)
            {
                return null;
            }

            var match = scans.FirstOrDefault(scan => scan.Id == instance.Id.Name);
            return match?.Type;
        }

        string ScanTypeLabel(ScanType? type) => type switch
        {
            ScanType.Quick => Strings.QuickScan,
            ScanType.Full => Strings.FullScan,
            ScanType.Folder => Strings.FolderScan,
            _ => null
        };

        void WebProtectionService_DayChanged()
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                AddOrUpdateScanHistory(System.TimeProvider.System.GetLocalNow().Date, 0);
            }
            );
        }
    }
}
