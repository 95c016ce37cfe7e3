/*
 * Backs the threat protection settings screen: it exposes the protection toggles, the scheduled
 * scans and the real-time protection status as bindable properties, and turns toggle and scan
 * commands into calls on the web protection and threat protection services. A toggle goes through
 * SetConfigurationCommand: an optional antivirus conflict or incognito confirmation, then
 * ApplyConfigurationAsync. That step rebuilds the whole agent configuration from the current
 * enabled flags, reverts the toggled setting on failure and publishes progress and outcome on the
 * event aggregator. Scheduled scan changes are announced with ScheduledScansChangedEvent.
 * Aggregator events reset error flags on navigation and record settings telemetry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Enums;
using MELVINIX.Core.Modules.ThreatProtection.Models;
using MELVINIX.Core.Modules.ThreatProtection.Service;
using MELVINIX.Services.Dialogs.Dtos;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.ThreatProtection;
using CyviNor.Services;
using CyviNor.Model;
using CyviNor.Enums;
using CyviNor.Utils;
using CyviNor.Events;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using UILib.Extensions;
using UILib.Utils;
using Tpresults = MELVINIX.ThreatProtection.Results;

namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels
{
    /// <summary>
    /// Bound view model whose state lives mostly in WebProtectionService; its own properties are
    /// derived flags kept current from collection and property change events.
    /// </summary>
    public class ThreatProtectionSettingsViewModel : BindableProperty
    {
        /// <summary>
        /// Written into the definition update interval of every configuration built by
        /// SetInitialConfigurationAsync.
        /// </summary>
        private const int DefaultDefinitionUpdateIntervalInMinute = 15;

        private readonly IEventAggregator _aggregator;
        private readonly ILogger _logger;
        private readonly ThreatProtectionService _threatProtection;
        private readonly ITelemetryService _telemetryService;
        private readonly IDialogService _dialogService;
        private readonly AppSettingsManager _settingsManager;
        private readonly ThreatProtectionCompatibilityService _compatibilityService;
        private readonly AntiVirusConflictChecker _antivirusConflictChecker;

        private DelegateCommand<ThreatProtectionSettingsType?> _configureCommand;
        
        /// <summary>
        /// Lazily created; ObservesProperty re-evaluates CanExecute whenever
        /// IsAntivirusCheckInProgress changes, so toggles stay disabled while a conflict check
        /// runs.
        /// </summary>
        public DelegateCommand<ThreatProtectionSettingsType?> ConfigureCommand => _configureCommand ?? (_configureCommand = new DelegateCommand<ThreatProtectionSettingsType?>(SetConfigurationCommand, _ => !IsAntivirusCheckInProgress).ObservesProperty(() => IsAntivirusCheckInProgress));

        private DelegateCommand _addScheduledScanCommand;
        /// <summary>
        /// The async dialog flow runs fire-and-forget; any exception is only logged, so the command
        /// never surfaces a failure to the caller.
        /// </summary>
        public DelegateCommand AddScheduledScanCommand => _addScheduledScanCommand ?? (_addScheduledScanCommand = new DelegateCommand(() => OpenAddScheduledScanDialogAsync().FireAndForgetSafeAsync(ex => _logger.LogError(ex, "Failed to open the add-scheduled-scan dialog.")), () => !IsAntivirusCheckInProgress).ObservesProperty(() => IsAntivirusCheckInProgress));

        private DelegateCommand<ScheduledScanItem> _deleteScheduledScanCommand;
        /// <summary>
        /// Unlike add and edit, deletion has no can-execute condition and runs even during an
        /// antivirus conflict check.
        /// </summary>
        public DelegateCommand<ScheduledScanItem> DeleteScheduledScanCommand => _deleteScheduledScanCommand ?? (_deleteScheduledScanCommand = new DelegateCommand<ScheduledScanItem>(DeleteScheduledScan));

        private DelegateCommand<ScheduledScanItem> _editScheduledScanCommand;
        public DelegateCommand<ScheduledScanItem> EditScheduledScanCommand => _editScheduledScanCommand ?? (_editScheduledScanCommand = new DelegateCommand<ScheduledScanItem>(item => EditScheduledScanAsync(item).FireAndForgetSafeAsync(ex => _logger.LogError(ex, "Failed to open the edit-scheduled-scan dialog.")), _ => !IsAntivirusCheckInProgress).ObservesProperty(() => IsAntivirusCheckInProgress));

        private DelegateCommand<ScheduledScanItem> _toggleScheduledScanCommand;
        /// <summary>
        /// The async lambda has no can-execute condition, so a toggle can start while an earlier
        /// toggle on the same item is still awaiting.
        /// </summary>
        public DelegateCommand<ScheduledScanItem> ToggleScheduledScanCommand => _toggleScheduledScanCommand ?? (_toggleScheduledScanCommand = new DelegateCommand<ScheduledScanItem>(async item => await ToggleScheduledScanEnabledAsync(item)));

        /// <summary>
        /// Every dependency is null-checked before any field is set or any event is subscribed, so
        /// a missing dependency fails before anything is wired up.
        /// </summary>
        public ThreatProtectionSettingsViewModel(ITelemetryService telemetryService, ILoggerProvider loggerProvider, IEventAggregator aggregator, WebProtectionService webProtectionService, ThreatProtectionService threatProtection, IDialogService dialogService, AppSettingsManager settingsManager, ThreatProtectionCompatibilityService compatibilityService, AntiVirusConflictChecker antivirusConflictChecker)
        {
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
            Guard.Requires.NotNull(aggregator, nameof(aggregator));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(webProtectionService, nameof(webProtectionService));
            Guard.Requires.NotNull(threatProtection, nameof(threatProtection));
            Guard.Requires.NotNull(dialogService, nameof(dialogService));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
            Guard.Requires.NotNull(compatibilityService, nameof(compatibilityService));
            Guard.Requires.NotNull(antivirusConflictChecker, nameof(antivirusConflictChecker));
            WebProtectionService = webProtectionService;

            _aggregator = aggregator;
            // The logger category is a fixed string rather than derived from the type.
            _logger = loggerProvider.CreateLogger("ThreatProtectionSettingsViewModel");
            _threatProtection = threatProtection;
            _telemetryService = telemetryService;
            _dialogService = dialogService;
            _settingsManager = settingsManager;
            _compatibilityService = compatibilityService;
            _antivirusConflictChecker = antivirusConflictChecker;

            // The initial call right after subscribing gives
            // AreAgentUpdateDependentSettingsEnabled a value before the first state change
            // arrives.
            _compatibilityService.StateChanged += OnCompatibilityStateChanged;
            RefreshAgentUpdateState();

            // Both derived properties read ScheduledScans, so any add, remove or reset must
            // re-notify the view.
            WebProtectionService.ScheduledScans.CollectionChanged += (_, _) =>
            {
                RaisePropertyChanged(nameof(HasNoScheduledScans));
                RaisePropertyChanged(nameof(IsDeviceProtectionEnabled));
            };

            // Handlers are attached only to the settings present in the two dictionaries at
            // construction; settings added later do not refresh the real-time status.
            foreach (var setting in WebProtectionService.DeviceProtectionSettings.Values.Concat(WebProtectionService.ProcessMonitoringSettings.Values))
            {
                setting.PropertyChanged += (_, _) => UpdateRealTimeProtectionStatus();
            }

            UpdateRealTimeProtectionStatus();
            
            SubscribeEvents();
        }

        /// <summary>
        /// A null collection counts as empty, so the "no scans" state shows even before the service
        /// has loaded scans.
        /// </summary>
        public bool HasNoScheduledScans => WebProtectionService.ScheduledScans == null || WebProtectionService.ScheduledScans.Count == 0;
        /// <summary>
        /// The comparison with true maps a null collection to false; true only when at least one
        /// scan is enabled.
        /// </summary>
        public bool IsDeviceProtectionEnabled => WebProtectionService.ScheduledScans?.Any(scan => scan.Enabled) == true;

        public ThreatProtectionSetting ActiveProtectionSetting => WebProtectionService.DeviceProtectionSettings[ThreatProtectionSettingsType.ActiveProtection];
        /// <summary>
        /// Every device protection setting except ActiveProtection, which is exposed separately
        /// through ActiveProtectionSetting.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ThreatProtectionSetting> DeviceOnlySettings =>
            WebProtectionService.DeviceProtectionSettings.Values.Where(s => s.Type != ThreatProtectionSettingsType.ActiveProtection);

        /// <summary>
        /// Mirrors the compatibility service: false while an agent update has failed, true
        /// otherwise.
        /// </summary>
        public bool AreAgentUpdateDependentSettingsEnabled { get => Get(defaultValue: false); private set => Set(value); }

        // Refreshed whenever any device protection or process monitoring setting changes.
        public bool IsRealTimeProtectionActive { get => Get(defaultValue: false); private set => Set(value); }
        /// <summary>
        /// True only when some but not all real-time settings are enabled; see
        /// UpdateRealTimeProtectionStatus.
        /// </summary>
        public bool IsRealTimeProtectionPartial { get => Get(defaultValue: false); private set => Set(value); }

        public bool NotifyOnScanCompletedWithNoThreats
        {
            get => _settingsManager.Settings.ThreatProtection.NotifyOnScanCompletedWithNoThreats;
            set
            {
                // Skipping unchanged values avoids a redundant settings save and property
                // notification.
                if (_settingsManager.Settings.ThreatProtection.NotifyOnScanCompletedWithNoThreats == value) return;
                _settingsManager.Settings.ThreatProtection.NotifyOnScanCompletedWithNoThreats = value;
                _settingsManager.Save();
                RaisePropertyChanged(nameof(NotifyOnScanCompletedWithNoThreats));
            }
        }

        public WebProtectionService WebProtectionService { get => Get<CyviNor.Services.WebProtectionService>(defaultValue: null); set => Set(value); }

        /// <summary>
        /// Set true while the antivirus conflict check runs (see <see cref="ConfirmAvConflictAsync"/>);
        /// the commands that depend on it stay disabled until the check resolves.
        /// </summary>
        public bool IsAntivirusCheckInProgress { get => Get(defaultValue: false); private set => Set(value); }

        /// <summary>
        /// Cleared before the add/edit scheduled scan dialog is shown and set
        /// again once the dialog returns.
        /// </summary>
        public bool ReturnFocusToAddScheduledScan { get => Get(defaultValue: false); set => Set(value); }

        // Delegates to AntiVirusConflictChecker, flagging the check as in progress meanwhile.
        private async Task<bool> ConfirmAvConflictAsync()
        {
            // The flag is cleared in finally, so the dependent commands re-enable even if
            // ConfirmAsync throws.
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

        private async Task OpenAddScheduledScanDialogAsync()
        {
            // A declined or failed confirmation ends the flow before the dialog opens and before
            // the focus flag is touched.
            if (!await ConfirmAvConflictAsync())
                return;

            // The flag goes false before ShowDialog and true after it returns, so the view sees it
            // cleared for the whole time the dialog is shown.
            ReturnFocusToAddScheduledScan = false;
            _dialogService.ShowDialog("AddScheduledScanDialogView", new DialogParameters(), result =>
            {
                // Cancel, close or a null result leaves scheduled scans untouched, and no change
                // event is published.
                if (result?.Result != ButtonResult.OK) return;

                _aggregator.GetEvent<ScheduledScansChangedEvent>().Publish();
            });
            ReturnFocusToAddScheduledScan = true;
        }

        private void DeleteScheduledScan(ScheduledScanItem item)
        {
            if (item == null) return;

            // Clicking No only closes the dialog; all removal work lives in the Yes action below.
            var message = Strings.RemoveScheduledScanMessage;

            var actions = new System.Collections.Generic.List<DialogActionEx>
            {
                DialogActionHelper.CreateActionButton(Strings.No, ButtonResult.No, ResourceHelper.CancelButton),

                DialogActionHelper.CreateActionButton(
                    Strings.Yes,
                    ButtonResult.Yes,
                    ResourceHelper.SecondaryButton,
                    true,
                    action: async () =>
                    {
                        // The change event is published whether or not removal succeeded, and the
                        // removal result is handed back to the dialog action.
                        var removed = await WebProtectionService.RemoveScheduleScansAsync(item);
                        _aggregator.GetEvent<ScheduledScansChangedEvent>().Publish();
                        return removed;
                    }
                )
            };

            _dialogService.ShowExtendedDialog(
                Strings.RemoveScheduledScanTitle,
                message,
                actions: actions);
        }

        private async Task EditScheduledScanAsync(ScheduledScanItem item)
        {
            if (item == null) return;

            // Editing passes the existing item to the same dialog used for adding, under the
            // "Scan" parameter key, after the same conflict confirmation.
            if (!await ConfirmAvConflictAsync())
                return;

            var parameters = new DialogParameters { { "Scan", item } };
            ReturnFocusToAddScheduledScan = false;
            _dialogService.ShowDialog("AddScheduledScanDialogView", parameters, result =>
            {
                if (result?.Result != ButtonResult.OK) return;

                _aggregator.GetEvent<ScheduledScansChangedEvent>().Publish();
            });
            ReturnFocusToAddScheduledScan = true;
        }

        private async Task ToggleScheduledScanEnabledAsync(ScheduledScanItem item)
        {
            if (item == null) return;

            // The requested state is the inverse of the item's current Enabled value, read at the
            // moment the command runs.
            var updated = await WebProtectionService.SetScheduledScanEnabledAsync(item, !item.Enabled);
            // IsDeviceProtectionEnabled is re-notified here because changing a scan's Enabled flag
            // does not raise the collection's CollectionChanged event.
            if (updated)
            {
                RaisePropertyChanged(nameof(IsDeviceProtectionEnabled));
                _aggregator.GetEvent<ScheduledScansChangedEvent>().Publish();
            }
        }

        private void SubscribeEvents()
        {
            // Opening the settings tab of the ThreatProtectionPro screen clears every error flag,
            // so stale failures from an earlier visit are not shown.
            _aggregator.GetEvent<PubSubEvent<(ScreenType screenType, ScreenTab screenTab, object data)>>().Subscribe(eventData =>
            {
                if (eventData.screenType == ScreenType.ThreatProtectionPro && eventData.screenTab == ScreenTab.ThreatProtectionSettings)
                {
                    ResetAllErrorStates();
                }
            }, ThreadOption.UIThread);

            // Leaving ThreatProtectionPro for any other screen also clears error flags; all three
            // handlers run on the UI thread.
            _aggregator.GetEvent<PubSubEvent<ScreenType>>().Subscribe(screen =>
            {
                if (screen != ScreenType.ThreatProtectionPro)
                {
                    ResetAllErrorStates();
                }
            }, ThreadOption.UIThread);

            // Any publish of the parameterless PubSubEvent is treated as a data refresh,
            // triggering telemetry and the empty-scans notification.
            _aggregator.GetEvent<PubSubEvent>().Subscribe(OnThreatProtectionDataRefreshed, ThreadOption.UIThread);
        }

        private void OnCompatibilityStateChanged()
        {
            // The refresh is marshalled to the display thread, so the bound property is set there
            // whatever thread raised StateChanged.
            UIHelper.RunOnDisplayThread(RefreshAgentUpdateState);
        }

        private void RefreshAgentUpdateState()
        {
            AreAgentUpdateDependentSettingsEnabled = !_compatibilityService.IsAgentUpdateFailed;
        }

        private void UpdateRealTimeProtectionStatus()
        {
            var rtSettings = WebProtectionService.RealTimeProtectionSettings;
            // Worked example: with three real-time settings and one enabled, Any is true and All
            // false, giving Active true and Partial true. With all three enabled, Partial is
            // false. With none enabled, or an empty list (Any false, All true), both are false.
            var isAnyEnabled = rtSettings.Any(s => s.IsEnabled);
            var isAllEnabled = rtSettings.All(s => s.IsEnabled);
            IsRealTimeProtectionActive = isAnyEnabled;
            IsRealTimeProtectionPartial = isAnyEnabled && !isAllEnabled;
        }

        private void ResetAllErrorStates()
        {
            // Error flags in all three setting groups are cleared, including web settings, which
            // the constructor does not observe.
            foreach (var setting in WebProtectionService.WebProtectionSettings.Values)
            {
                setting.HasError = false;
            }

            foreach (var setting in WebProtectionService.DeviceProtectionSettings.Values)
            {
                setting.HasError = false;
            }

            foreach (var setting in WebProtectionService.ProcessMonitoringSettings.Values)
            {
                setting.HasError = false;
            }
        }

        private void OnThreatProtectionDataRefreshed()
        {
            // Records the state of every toggle, then re-notifies HasNoScheduledScans, since a
            // refresh may have replaced the scan list contents.
            TrackThreatProtectionSettings("Threat Protection Settings Loaded");
            RaisePropertyChanged(nameof(HasNoScheduledScans));
        }
        
        private async void SetConfigurationCommand(ThreatProtectionSettingsType? threatProtectionSettingsType)
        {
            // With no web settings loaded, toggles are ignored entirely.
            if (WebProtectionService?.WebProtectionSettings == null) return;
            // If the conflict check was required and not confirmed, a setting that still reads
            // enabled is switched back off, and nothing is applied or tracked.
            if (!await ShowAvConflictConfirmationIfNeededAsync(threatProtectionSettingsType) && threatProtectionSettingsType.HasValue && WebProtectionService.TryGetSetting(threatProtectionSettingsType.Value, out var existingSetting) && existingSetting.IsEnabled)
            {
                existingSetting.IsEnabled = false;
                return;
            }

            // The incognito prompt appears only when IncognitoMode currently reads enabled;
            // turning it off needs no confirmation.
            if (threatProtectionSettingsType == ThreatProtectionSettingsType.IncognitoMode && WebProtectionService.IsEnabled(ThreatProtectionSettingsType.IncognitoMode))
            {
                var confirmed = ShowIncognitoModeConfirmationPrompt(threatProtectionSettingsType);
                if (!confirmed)
                    return;
            }

            // Telemetry is recorded only for a concrete type and a successful apply; a null type
            // still pushes the full configuration.
            var success = await SetConfigurationSettingType(threatProtectionSettingsType);
            if (threatProtectionSettingsType.HasValue && success)
            {
                TrackThreatProtectionSettings("Threat Protection Setting Toggled");
            }
        }

        private bool ShowIncognitoModeConfirmationPrompt(ThreatProtectionSettingsType? threatProtectionSettingsType)
        {
            var actions = new System.Collections.Generic.List<DialogActionEx>
            {
                DialogActionHelper.CreateActionButton(Strings.Cancel, ButtonResult.Cancel,
                    ResourceHelper.CancelButton),
                DialogActionHelper.CreateActionButton(Strings.Activate, ButtonResult.OK,
                    ResourceHelper.GetStyle("BusySecondaryButton"),
                    true)
            };

            // Captured by the callback and returned afterwards; it stays false unless the callback
            // saw OK.
            var doApplyIncognito = false;
            _dialogService.ShowExtendedDialog(Strings.DoYouWantActivateIncognitoMode, Strings.TurnOffOptionFromSettings, Strings.IncognitoModeOnThreatsBlockedBackground, icon: System.Windows.Forms.ToolTipIcon.Info,
                actions: actions, callback: action =>
                {
                    if (action.Result == ButtonResult.OK)
                    {
                        doApplyIncognito = true;
                    }
                    else if (WebProtectionService.TryGetSetting(threatProtectionSettingsType.Value, out var setting))
                    {
                        // A non-OK answer flips the setting back, undoing the toggle the user just
                        // made, so the view matches the declined state.
                        setting.IsEnabled = !setting.IsEnabled;
                    }
                });

            return doApplyIncognito;
        }

        private async Task<bool> SetConfigurationSettingType(ThreatProtectionSettingsType? threatProtectionSettingsType)
        {
            return await ApplyConfigurationAsync(threatProtectionSettingsType);
        }

        // A newly-enabled non-Incognito protection that conflicts with a third-party AV asks for
        // confirmation (running the AV conflict scan) before applying. Returns true when the
        // protection may proceed - no confirmation needed, or the user chose to apply anyway.
        private async Task<bool> ShowAvConflictConfirmationIfNeededAsync(ThreatProtectionSettingsType? threatProtectionSettingsType)
        {
            // Confirmation is skipped for a null type, for a setting currently disabled (turning
            // off), and for IncognitoMode and ScanOverBattery; those cases return true without
            // running the check.
            if (!threatProtectionSettingsType.HasValue ||
                !WebProtectionService.IsEnabled(threatProtectionSettingsType.Value) ||
                threatProtectionSettingsType == ThreatProtectionSettingsType.IncognitoMode ||
                threatProtectionSettingsType == ThreatProtectionSettingsType.ScanOverBattery)
                return true;

            return await ConfirmAvConflictAsync();
        }

        // Applies the current threat protection configuration (pushes the enabled-state flags to
        // the TP agent via SetConfigurationAsync) and maps the outcome onto the single protection
        // the UI just toggled. On failure the setting is reverted and the failure is broadcast.
        private async Task<bool> ApplyConfigurationAsync(ThreatProtectionSettingsType? threatProtectionSettingsType)
        {
            // InProgress is broadcast before the agent call, and a result is always awaited,
            // because SetInitialConfigurationAsync turns exceptions into a failed result.
            BroadcastSettingsChangedStatus(OperationPhase.InProgress);
            var configResult = await SetInitialConfigurationAsync();

            // When the type is null or unknown to the service, no Completed or Failed phase
            // follows and only the success flag is returned.
            if (threatProtectionSettingsType.HasValue && WebProtectionService.TryGetSetting(threatProtectionSettingsType.Value, out var setting))
            {
                if (configResult.IsSuccess)
                {
                    BroadcastSettingsChangedStatus(OperationPhase.Completed);
                    WebProtectionService.NotifyUserProtectionToggleCompleted();
                }

                // HasError is written on both outcomes, so a successful retry clears an earlier
                // error.
                setting.HasError = !configResult.IsSuccess;
                if (!configResult.IsSuccess)
                {
                    // The failed toggle is inverted back so the switch shows the state the agent
                    // actually kept.
                    setting.IsEnabled = !setting.IsEnabled;
                    _logger.LogWarning("Failed to enable setting {threatProtectionSettingsType}. Error - {configResult.ErrorMessage}", threatProtectionSettingsType, configResult?.ErrorMessage);
                    BroadcastSettingsChangedStatus(OperationPhase.Failed);
                }
            }

            return configResult.IsSuccess;
        }

        private void BroadcastSettingsChangedStatus(OperationPhase status)
        {
            // The group is the service's current protection flags rather than the single toggled
            // type, paired with the phase.
            _aggregator.GetEvent<PubSubEvent<(ThreatProtectionSettingsType toggleGroup, OperationPhase settingsStatus)>>()
                .Publish((WebProtectionService.CurrentProtections, status));
        }

        private void TrackThreatProtectionSettings(string eventName)
        {
            var properties = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
            {
                new("module", "threat_protection")
            };

            // Every enum value is checked, but only those the service has a setting for are added,
            // each as a key with "on" or "off".
            foreach (ThreatProtectionSettingsType toggle in Enum.GetValues(typeof(ThreatProtectionSettingsType)))
            {
                if (WebProtectionService.TryGetSetting(toggle, out var setting))
                {
                    // Unmapped values fall back to the lowercase enum name, so a newly added type
                    // still reports under some key without a change here.
                    var key = toggle switch
                    {
                        ThreatProtectionSettingsType.AdBlocking => "trackers_and_adblocking",
                        ThreatProtectionSettingsType.SuspiciousLinkBlocking => "suspicious_link_blocking",
                        ThreatProtectionSettingsType.NetworkTrafficBlocking => "network_activity",
                        ThreatProtectionSettingsType.ActiveProtection => "active_protection",
                        ThreatProtectionSettingsType.ScanOverBattery => "scan_over_battery",
                        ThreatProtectionSettingsType.AntiRansomware => "anti_ransomware",
                        ThreatProtectionSettingsType.AntiExploit => "anti_exploit",
                        ThreatProtectionSettingsType.AdvancedActiveProtection => "advanced_active_protection",
                        ThreatProtectionSettingsType.IncognitoMode => "incognito_mode",
                        _ => toggle.ToString().ToLowerInvariant(),
                    };
                    var value = setting.IsEnabled ? "on" : "off";
                    properties.Add(new System.Collections.Generic.KeyValuePair<string, string>(key, value));
                }
            }

            // The module property is always present, even when no setting matched.
            _telemetryService.RecordEvent(eventName, properties, telemetryLevel: TelemetryLevel.Events);
        }

        private async Task<Tpresults.ActionResult> SetInitialConfigurationAsync()
        {
            // The whole configuration is rebuilt from current enabled flags on every apply, so one
            // toggle re-sends all protections. WebConfiguration.Active tests the WebProtection
            // bits of the CurrentProtections flag value. SuspiciousLinkBlocking drives both
            // content and URL blocking, and IncognitoMode disables both detection history and
            // statistics.
            var configurations = new Tpservices.Configurations
            {
                WebConfiguration = new Tpservices.WebConfiguration
                {
                    Active = (WebProtectionService.CurrentProtections & ThreatProtectionSettingsType.WebProtection) != 0,
                    BlockAdware = WebProtectionService.IsEnabled(ThreatProtectionSettingsType.AdBlocking),
                    BlockContent = WebProtectionService.IsEnabled(ThreatProtectionSettingsType.SuspiciousLinkBlocking),
                    BlockUrl = WebProtectionService.IsEnabled(ThreatProtectionSettingsType.SuspiciousLinkBlocking),
                    BlockNetworkAttack = WebProtectionService.IsEnabled(ThreatProtectionSettingsType.NetworkTrafficBlocking)
                },
                GeneralOptions = new Tpservices.GeneralOptions
                {
                    HistoryConfiguration = new Tpservices.HistoryConfiguration
                    {
                        DisableDetection = WebProtectionService.IsEnabled(ThreatProtectionSettingsType.IncognitoMode),
                        DisableStatistics = WebProtectionService.IsEnabled(ThreatProtectionSettingsType.IncognitoMode)
                    },
                    DefinitionUpdate = DefaultDefinitionUpdateIntervalInMinute,
                    Proxy = new Tpservices.ProxyConfiguration()
                },
                OnAccessConfig = new Tpservices.OnAccessConfig
                {
                    Enabled = WebProtectionService.IsEnabled(ThreatProtectionSettingsType.ActiveProtection),
                },
                ScheduledScanOptions = new Tpservices.ScheduledScanOptions
                {
                    AllowScanOnBattery = WebProtectionService.IsEnabled(ThreatProtectionSettingsType.ScanOverBattery)
                },
                AtcConfig = new Tpservices.AtcConfig
                {
                    Enabled = WebProtectionService.IsEnabled(ThreatProtectionSettingsType.AdvancedActiveProtection)
                },
                ExploitConfig = new Tpservices.ExploitConfig
                {
                    Enabled = WebProtectionService.IsEnabled(ThreatProtectionSettingsType.AntiExploit)
                },
                RansomProtectConfig = new Tpservices.RansomProtectConfig
                {
                    Enabled = WebProtectionService.IsEnabled(ThreatProtectionSettingsType.AntiRansomware)
                }
            };

            // Exceptions from the agent call are logged and converted into a failure result
            // carrying the exception message, so callers only ever inspect IsSuccess.
            try
            {
                return await _threatProtection.SetConfigurationAsync(configurations);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to set threat protection configuration");
                return Tpresults.ActionResult.Failure(ex.Message);
            }
        }
    }
}
