/*
 * Lists the threats recorded by the web protection service for the threat protection screen,
 * filtered by the selected category and search text and sorted newest first. Changes to the
 * filter, the search text or the service's threat collection all go through RefreshList, which
 * builds a filtered snapshot off the UI thread and then swaps it into ThreatsSource. Navigation
 * events keep track of whether the threats tab is on screen. While it is off screen, a newly added
 * network attack raises an alert on the navigation item, and while it is on screen the alert is
 * cleared. The mark-as-safe and clear-list commands open confirmation dialogs whose OK action
 * calls the service and records a telemetry event when the call succeeds.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Interfaces;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using MELVINIX.Core.Model;
using UILib.Utils;
using CyviNor.Enums;
using CyviNor.Services;
using CyviNor.Utils;
using MELVINIX.Services.Dialogs.Dtos;
using CyviNor.Helpers;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.Telemetry.Enums;
using Tpservices;

namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels
{
    public class ThreatProtectionThreatsViewModel : ThreatProtectionContentViewModelBase
    {
        #region Members
        private readonly IEventAggregator _aggregator;
        private readonly ILogger _logger;
        private readonly WebProtectionService _webProtectionService;
        private readonly UserAccountService _userAccountService;
        private readonly IDialogService _dialogService;
        private readonly AppSettingsManager _settingsManager;
        private readonly ITelemetryService _telemetryService;
        /// <summary>
        /// Cached at construction and updated by the ProductAccessChanged handler so the
        /// secure-browser can-execute check does not query the account service each time.
        /// </summary>
        private bool _hasSecureBrowserAccess;
        private DelegateCommand<IThreat> _openWithSecureBrowserCommand;
        private DelegateCommand<IThreat> _markAsSafeCommand;
        /// <summary>
        /// Set from navigation events; combined with _selectedModule in IsThreatsTabInView.
        /// </summary>
        private bool _isThreatsTabSelected;
        private ScreenType _selectedModule;
        private DelegateCommand _clearThreatsCommand;
        #endregion

        #region Constructor
        public ThreatProtectionThreatsViewModel(
            WebProtectionService webProtectionService,
            UserAccountService userAccountService,
            ILoggerProvider loggerProvider,
            IEventAggregator eventAggregator,
            IDialogService dialogService,
            AppSettingsManager settingsManager,
            ITelemetryService telemetryService) : base(eventAggregator)
        {
            Guard.Requires.NotNull(webProtectionService, nameof(webProtectionService));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(userAccountService, nameof(userAccountService));
            Guard.Requires.NotNull(dialogService, nameof(dialogService));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));

            _webProtectionService = webProtectionService;
            _aggregator = eventAggregator;
            _userAccountService = userAccountService;
            _dialogService = dialogService;
            _settingsManager = settingsManager;
            _telemetryService = telemetryService;

            // At first the view is bound straight to the service's live collection, so nothing is
            // filtered yet; the first RefreshList replaces the source with a filtered list.
            ThreatsSource = new CollectionViewSource { Source = webProtectionService.Threats };
            ThreatsSource.View.SortDescriptions.Add(new System.ComponentModel.SortDescription("Timestamp", System.ComponentModel.ListSortDirection.Descending));

            _logger = loggerProvider.CreateLogger(nameof(ThreatProtectionThreatsViewModel));
            // Read once here; after this only ProductAccessChanged changes it.
            _hasSecureBrowserAccess = userAccountService.HasAccess(ProductAccess.SecureBrowser);
            SubscribeEvents();
        }
        #endregion

        #region Properties
        public bool IsBusy
        {
            get => Get<bool>();
            set => Set(value);
        }

        public bool IsIncognitoModeOn
        {
            // Not stored, so each read asks the service; OnSettingsUpdated raises PropertyChanged
            // so bindings read it again after settings change.
            get => _webProtectionService.IsEnabled(ThreatProtectionSettingsType.IncognitoMode);
        }

        public bool ShowNotification
        {
            get => Get<bool>();
            set => Set(value);
        }

        public ThreatFilter CurrentFilter
        {
            // Starts as None, which FilterThreat treats as showing every listed category.
            get => Get(defaultValue: ThreatFilter.None);
            set
            {
                // The list is rebuilt only when Set reports that the value really changed, so
                // assigning the same filter costs nothing.
                if (Set(value))
                {
                    RefreshList();
                }
            }
        }

        public string? SearchText
        {
            get => Get<string>();
            set
            {
                if (Set(value))
                {
                    // Whitespace-only text counts as no query, which matches MatchesSearch
                    // ignoring it.
                    HasSearchQuery = !string.IsNullOrWhiteSpace(value);
                    RefreshList();
                }
            }
        }

        public bool HasSearchQuery
        {
            get => Get<bool>();
            private set => Set(value);
        }

        /// <summary>
        /// Executing publishes the threat's source with the feature name for whoever opens the
        /// secure browser. It can run only with secure-browser access, and then depends on the
        /// type: file threats need a browser-viewable source, while web malware is also allowed
        /// when the source is a site root. Any other type, adware for example, is refused.
        /// </summary>
        public DelegateCommand<IThreat> OpenWithSecureBrowserCommand => _openWithSecureBrowserCommand ??=
            new DelegateCommand<IThreat>(
                (threat) => _aggregator.GetEvent<PubSubEvent<(string url, string product)>>().Publish((threat.Source, Strings.ThreatProtectionFeature)),
                (threat) => _hasSecureBrowserAccess && threat switch
                {
                    FileMalware => DomainUtility.IsBrowserViewable(threat.Source),
                    FileBlockedDownload => DomainUtility.IsBrowserViewable(threat.Source),
                    WebMalware => DomainUtility.IsWebsiteRoot(threat.Source) || DomainUtility.IsBrowserViewable(threat.Source),
                    _ => false,
                });

        /// <summary>
        /// Can-execute is refreshed when the excluded-threats collection changes, so a threat
        /// already excluded stops being offered.
        /// </summary>
        public DelegateCommand<IThreat> MarkAsSafeCommand => _markAsSafeCommand ??=
            new DelegateCommand<IThreat>(MarkAsSafe, (threat) => CanAddAsSafe(threat));

        public DelegateCommand ClearThreatsCommand => _clearThreatsCommand ??=
            new DelegateCommand(ClearCurrentThreats);

        public CollectionViewSource ThreatsSource
        {
            get => Get<CollectionViewSource>();
            set => Set(value);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// True only when the web protection tab is selected and the threat protection screen is
        /// the current module; both parts come from separate navigation events.
        /// </summary>
        private bool IsThreatsTabInView => _isThreatsTabSelected && _selectedModule == ScreenType.ThreatProtectionPro;

        /// <summary>
        /// Settings types not in this map fall back to ThreatFilter.None when they arrive as
        /// navigation arguments.
        /// </summary>
        private readonly Dictionary<ThreatProtectionSettingsType, ThreatFilter> _filterSettingsMap = new()
        {
            [ThreatProtectionSettingsType.AdBlocking] = ThreatFilter.AdsAndTrackers,
            [ThreatProtectionSettingsType.SuspiciousLinkBlocking] = ThreatFilter.MaliciousLinks,
            [ThreatProtectionSettingsType.NetworkTrafficBlocking] = ThreatFilter.NetworkAttacks
        };

        /// <summary>
        /// Replaced on every refresh so that only the newest refresh can apply its result.
        /// </summary>
        private CancellationTokenSource _filterCancellationToken = new CancellationTokenSource();


        /// <summary>
        /// Each call cancels the previous refresh's token and takes a new one, so overlapping calls
        /// from fast typing or collection changes end with the latest filter winning.
        /// </summary>
        private async void RefreshList()
        {
            IsBusy = true;
            _filterCancellationToken.Cancel();
            _filterCancellationToken = new CancellationTokenSource();
            var cancellationToken = _filterCancellationToken.Token;

            try
            {
                // The filter runs on a pool thread over the service's collection; the token stops
                // the task only if it has not started yet.
                var filteredList = await Task.Run(() =>
                    _webProtectionService.Threats.Where(FilterThreat).ToList(),
                    cancellationToken);

                // A newer call may have cancelled this token while the filter ran; its result is
                // stale, so it is dropped and never reaches the view.
                if (cancellationToken.IsCancellationRequested)
                    return;

                // The CollectionViewSource is bound to the UI, so its source has to be replaced on
                // the display thread.
                await UIHelper.RunOnDisplayThreadAsync(() =>
                {
                    // Assigning a new Source gives the CollectionViewSource a new view, so the
                    // newest-first sort on Timestamp is added again right after.
                    ThreatsSource.Source = filteredList;
                    ThreatsSource.View.SortDescriptions.Add(
                        new System.ComponentModel.SortDescription(
                            "Timestamp",
                            System.ComponentModel.ListSortDirection.Descending));
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation is swallowed quietly above; any other failure is only logged and
                // the previously shown list stays.
                _logger.LogWarning(ex, "failed to filter threats.");
            }
            finally
            {
                // Runs on every path, including the stale-result return, so the busy indicator is
                // always cleared.
                IsBusy = false;
            }
        }

        /// <summary>
        /// File malware and quarantined files are never listed. The search filter runs next, and
        /// then the category filter: None lets adware, network attacks, web malware and blocked
        /// downloads through, while the malicious-links tab groups web malware with blocked
        /// downloads. A null item fails every type test and is excluded.
        /// </summary>
        private bool FilterThreat(IThreat? item)
        {
            // file threats are not shown in the list
            if (item is FileMalware or FileQuarantine)
            {
                return false;
            }

            // apply search filter
            if (!MatchesSearch(item))
                return false;

            // tab filter takes priority
            return CurrentFilter switch
            {
                ThreatFilter.AdsAndTrackers => item is Adware,
                ThreatFilter.NetworkAttacks => item is NetworkAttack,
                ThreatFilter.MaliciousLinks => item is WebMalware or FileBlockedDownload,
                _ => item is Adware or NetworkAttack or WebMalware or FileBlockedDownload
            };
        }


        private bool MatchesSearch(IThreat? item)
        {
            if (string.IsNullOrWhiteSpace(SearchText))
                return true;

            // Case-insensitive substring match on Source; a null item or null source fails
            // whenever a query is set.
            return item?.Source?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) == true;
        }

        private void SubscribeEvents()
        {
            // Access flags can change at runtime, for example on account changes, so the
            // can-execute state of the secure-browser command is raised again.
            _userAccountService.ProductAccessChanged += (_, e) =>
            {
                _hasSecureBrowserAccess = e.HasFlag(ProductAccess.SecureBrowser);
                OpenWithSecureBrowserCommand.RaiseCanExecuteChanged();
            };

            // Tab navigation within threat protection updates the selected tab; navigation
            // arguments carrying a settings type preselect the matching filter, and unmapped types
            // reset it to None.
            _aggregator.GetEvent<PubSubEvent<(ScreenType screenType, ScreenTab tab, object? arguments)>>().Subscribe((eventData) =>
            {
                if (eventData.screenType == ScreenType.ThreatProtectionPro)
                {
                    // Any tab other than web protection counts as the threats tab being out of
                    // view.
                    _isThreatsTabSelected = eventData.tab == ScreenTab.ThreatProtectionWebProtection;
                    _selectedModule = ScreenType.ThreatProtectionPro;
                }

                if (eventData.arguments is ThreatProtectionSettingsType type)
                {
                    CurrentFilter = _filterSettingsMap.TryGetValue(type, out var newFilter) ? newFilter : ThreatFilter.None;
                }

                // Runs after both updates so the visibility check sees the new tab and filter.
                HandleCurrentScreenUpdate();
            }, ThreadOption.UIThread);

            // A module switch alone updates the current screen; leaving threat protection makes
            // IsThreatsTabInView false and resets the filter.
            _aggregator.GetEvent<PubSubEvent<ScreenType>>().Subscribe((screen) =>
            {
                _selectedModule = screen;
                HandleCurrentScreenUpdate();
            }, ThreadOption.UIThread);

            // When the window hides to the system tray instead of closing, the filter goes back to
            // None so the list starts unfiltered next time.
            WindowHelper.RegisterPropertyChange(UIElement.VisibilityProperty, (Visibility state) =>
            {
                if (state == Visibility.Hidden &&
                    _settingsManager.Settings.CloseStyle == ApplicationCloseType.HideToSystemTray)
                {
                    CurrentFilter = ThreatFilter.None;
                }
            });

            _aggregator.GetEvent<PubSubEvent<(ThreatProtectionSettingsType currentProtections, OperationPhase phase)>>().
                        Subscribe((eventData) =>
                        {
                            // Only a completed settings operation refreshes the incognito state;
                            // earlier phases are ignored.
                            if (eventData.phase == OperationPhase.Completed)
                            {
                                OnSettingsUpdated(eventData.currentProtections);
                            }
                        }, ThreadOption.UIThread);

            // Marking a threat safe changes this collection, which decides CanAddAsSafe.
            _webProtectionService.ExcludedThreats.CollectionChanged += ExcludedThreats_CollectionChanged;
            _webProtectionService.Threats.CollectionChanged += Threats_CollectionChanged;
        }

        private void HandleCurrentScreenUpdate()
        {
            // With the tab in view, the pending alert is cleared locally and on the navigation
            // item.
            if (IsThreatsTabInView)
            {
                ShowNotification = false;
                _aggregator.GetEvent<PubSubEvent<(ScreenType type, NavigationItemNotificationState state)>>().Publish((ScreenType.ThreatProtectionPro, NavigationItemNotificationState.Hide));
            }
            else
            {
                // Off screen, the filter is reset so returning shows every category.
                CurrentFilter = ThreatFilter.None;
            }
        }

        private void ExcludedThreats_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            MarkAsSafeCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Any change to the service's threats rebuilds the filtered list and re-evaluates whether
        /// clearing is possible.
        /// </summary>
        private void Threats_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Only additions that include at least one network attack, arriving while the threats
            // tab is not in view, raise the alert; removals and other threat types never do.
            if (!IsThreatsTabInView &&
                e.Action == NotifyCollectionChangedAction.Add &&
                e.NewItems.OfType<NetworkAttack>().Any())
            {
                ShowNotification = true;
                _aggregator.GetEvent<PubSubEvent<(ScreenType type, NavigationItemNotificationState state)>>().Publish((ScreenType.ThreatProtectionPro, NavigationItemNotificationState.ShowAlways));
            }

            RefreshList();
            ClearThreatsCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A threat can be marked safe only if it is not null and not already excluded. A
        /// quarantined file must also still be present in the service's quarantine list, matched by
        /// Id ignoring case, and file threats on a network path are refused.
        /// </summary>
        private bool CanAddAsSafe(IThreat? threat)
        {
            if (threat is null)
            {
                return false;
            }

            if (threat is FileQuarantine fileQuarantine &&
                !_webProtectionService.QuarantinedFiles.Any(quarantine => quarantine.Id.Equals(fileQuarantine.Id, StringComparison.InvariantCultureIgnoreCase)))
            {
                return false;
            }

            if (threat is FileMalware or FileQuarantine &&
                ExclusionHelper.IsNetworkPath(threat.Source))
            {
                return false;
            }

            return !ExclusionHelper.Contains(threat, _webProtectionService.ExcludedThreats);
        }

        private void OnSettingsUpdated(ThreatProtectionSettingsType currentProtections)
        {
            // The protections value is not needed because IsIncognitoModeOn reads the service
            // directly.
            RaisePropertyChanged(nameof(IsIncognitoModeOn));
        }

        private void MarkAsSafe(IThreat threat)
        {
            try
            {
                // Builds a tuple of dialog title, message, exclusion kind, exclusion value and
                // optional description. File threats exclude by SHA-256 hash format and show the
                // file path. Web malware and blocked downloads exclude the URL without its
                // protocol, and adware uses the same trimmed value under the Web kind. Any other
                // type throws before a dialog is shown.
                var data = threat switch
                {
                    FileMalware file =>
                    (
                        Strings.MarkAsSafeFileDescription,
                        Strings.MarkAsSafeFileNote,
                        ObjectKind.FileSha256,
                        ExclusionHelper.ToHashExclusionFormat(file),
                        file.Source
                    ),
                    WebMalware web =>
                    (
                        Strings.MarkAsSafeWebUrlDescription,
                        string.Empty,
                        ObjectKind.Url,
                        DomainUtility.TrimProtocolFromUrl(web.Source),
                        null
                    ),
                    FileBlockedDownload download =>
                    (
                        Strings.MarkAsSafeWebUrlDescription,
                        string.Empty,
                        ObjectKind.Url,
                        DomainUtility.TrimProtocolFromUrl(download.Source),
                        null
                    ),
                    Adware ad =>
                    (
                        Strings.MarkAsSafeWebUrlDescription,
                        string.Empty,
                        ObjectKind.Web,
                        DomainUtility.TrimProtocolFromUrl(ad.Source),
                        null
                    ),
                    FileQuarantine file =>
                    (
                        Strings.MarkAsSafeFileDescription,
                        Strings.MarkAsSafeFileNote,
                        ObjectKind.FileSha256,
                        ExclusionHelper.ToHashExclusionFormat(file),
                        file.Source
                    ),
                    _ => throw new ArgumentException("Unexpected threat type")
                };

                var actions = new List<DialogActionEx>
                {
                    DialogActionHelper.CreateActionButton(
                        Strings.Cancel,
                        ButtonResult.Cancel,
                        ResourceHelper.CancelButton,
                        null,
                        true
                    ),
                    DialogActionHelper.CreateActionButton(
                        Strings.Add,
                        ButtonResult.OK,
                        ResourceHelper.GetStyle("BusySecondaryButton"),
                        isDefault: true,
                        action: async () =>
                        {
                            // When the threat carries a report id, the allow-list entry is made
                            // from it; otherwise the kind and value built above are used.
                            var success = string.IsNullOrEmpty(threat.ReportId)
                                ? await _webProtectionService.AddToAllowList(data.Item3, data.Item4)
                                : await _webProtectionService.AddToAllowList(threat.ReportId);
                            // Telemetry is recorded only after a successful add and tags the
                            // exclusion kind.
                            if (success)
                            {
                                var tagProperties = new List<KeyValuePair<string, string>>
                                {
                                    new("module", "threat_protection"),
                                    new("exclusion_source_type", data.Item3.ToString())
                                };
                                _telemetryService.RecordEvent("Exclusion Added", tagProperties);
                            }
                            // The outcome goes back to the dialog button's action.
                            return success;
                        }
                    )
                };

                // Files show their source path as the description; URL threats have no path, so
                // the trimmed URL is shown instead.
                _dialogService.ShowExtendedDialog(
                    title: data.Item1,
                    message: data.Item2,
                    description: data.Item5 ?? data.Item4,
                    actions: actions,
                    callback: async (action) =>
                    {
                        if (action.Result == ButtonResult.OK)
                        {
                            // After a confirmed exclusion, a quarantined file is also restored,
                            // overwriting an existing file and deleting it from quarantine.
                            if (threat is FileQuarantine file)
                            {
                                await _webProtectionService.RestoreQuarantineFile(file, overwriteIfExists: true, deleteAfterRestore: true);
                            }
                        }
                    }
                );
            }
            catch (Exception ex)
            {
                // Covers the unexpected-type exception and failures while building or showing the
                // dialog; the action and callback run later and are outside this try.
                _logger.LogWarning(ex, "Unable to mark threat as safe.");
            }
        }

        /// <summary>
        /// The clear is limited to the current category by converting the filter to an object kind,
        /// so a filtered tab clears only its own threats.
        /// </summary>
        private void ClearCurrentThreats()
        {
            try
            {
                var actions = new List<DialogActionEx>
                {
                    DialogActionHelper.CreateActionButton(
                        Strings.Cancel,
                        ButtonResult.Cancel,
                        ResourceHelper.CancelButton,
                        null,
                        true
                    ),
                    DialogActionHelper.CreateActionButton(
                        Strings.ClearList,
                        ButtonResult.OK,
                        ResourceHelper.GetStyle("BusySecondaryButton"),
                        isDefault: true,
                        action: async () =>
                        {
                            var success = await _webProtectionService.ClearThreats(CurrentFilter.ConvertToObjectKind());
                            if (success)
                            {
                                // The None filter is reported as "All" because it clears every
                                // category.
                                var filterName = CurrentFilter == ThreatFilter.None ? "All" : CurrentFilter.ToString();
                                var tagProperties = new List<KeyValuePair<string, string>>
                                {
                                    new("module", "threat_protection"),
                                    new("threat_filter_type", filterName)
                                };
                                _telemetryService.RecordEvent("Threat History Cleared", tagProperties);
                            }
                            return success;
                        }
                    )
                };

                // No callback is passed, so the list changes only through the service's collection
                // events.
                _dialogService.ShowExtendedDialog(
                    title: Strings.ConfirmClearThreatsTitle,
                    message: Strings.ConfirmClearThreatsDescription,
                    description: string.Empty,
                    actions: actions
                );
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to clear threats.");
            }
        }
        #endregion
    }
}
