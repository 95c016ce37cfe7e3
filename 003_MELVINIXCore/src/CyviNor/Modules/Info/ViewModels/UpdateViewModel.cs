/*
 * Backs the updates screen. It shows monitored app statuses, starts update checks, and lets the
 * user pick an update channel through opt-in toggles. Each toggle sets the channel on
 * AppUpdateService, stores the choice in the settings and saves them. State changes from the
 * service decide whether checking is allowed and whether update info is shown. The beta and alpha
 * toggles exclude each other, and which toggles are visible depends on the build's channel as read
 * at construction.
 */
using System.Collections.ObjectModel;
using MELVINIX.Common.Enums;
using MELVINIX.Core;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.Updates;
using MELVINIX.Updates.Enums;
using MELVINIX.Updates.Model;
using CyviNor.Dtos;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Services;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using UILib.Utils;
using Logger = Microsoft.Extensions.Logging.ILogger;

namespace CyviNor.Modules.Info.ViewModels
{
    public class UpdateViewModel : BindableBase
    {
        #region Private Members

        private readonly ITelemetryService _telemetryService;
        private readonly AppUpdateService _appUpdateService;
        private readonly Logger _logger;
        private DelegateCommand _checkUpdateCommand;
        private DelegateCommand<AppUpdateStatus> _seeMoreDetailsCommand;
        private readonly IEventAggregator _eventAggregator;
        private bool _onBetaOptIn;
        private bool _onAlphaOptIn;
        private bool _internalBetaOptIn;
        private bool _isSelected;
        private bool _showUpdateInfo;
        /// <summary>
        /// Starts false, so the check command stays disabled until the service reports the
        /// NotStarted state.
        /// </summary>
        private bool _canCheckUpdate;
        private bool _isBetaToggleVisible;
        private bool _isAlphaToggleVisible;
        private bool _isInternalBetaToggleVisible;

        #endregion

        #region Properties

        /// <summary>
        /// Holds every value of the UpdateChannel enum.
        /// </summary>
        public ObservableCollection<UpdateChannel> UpdateChannels { get; } = new ObservableCollection<UpdateChannel>((UpdateChannel[])Enum.GetValues(typeof(UpdateChannel)));

        #endregion

        #region Constructor

        public UpdateViewModel(AppUpdateService appUpdateService,
            AppSettingsManager settingsManager,
            IEventAggregator eventAggregator,
            ILoggerProvider loggerProvider,
            ITelemetryService telemetryService)
        {
            Guard.Requires.NotNull(appUpdateService, nameof(appUpdateService));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
            Guard.Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));

            _logger = loggerProvider.CreateLogger(nameof(UpdateViewModel));
            _appUpdateService = appUpdateService;
            _telemetryService = telemetryService;
            _eventAggregator = eventAggregator;
            // Internal beta builds show only the internal beta toggle; alpha builds show the beta
            // and alpha toggles; all other builds show only the beta toggle.
            _isBetaToggleVisible = !AppBase.IsInternalBeta();
            _isAlphaToggleVisible = AppBase.IsAlphaChannel() && !AppBase.IsInternalBeta();
            _isInternalBetaToggleVisible = AppBase.IsInternalBeta();

            SettingsManager = settingsManager;
            if (SettingsManager != null)
            {
                // Written straight to the field, so no channel change or save happens. It is
                // assigned before AlphaOptIn below because that setter may clear beta.
                _onBetaOptIn = SettingsManager.Settings.BetaOptIn;
                if (AppBase.IsInternalBeta())
                {
                    InternalBetaOptIn = SettingsManager.Settings.InternalBetaOptIn;
                }
                else if (AppBase.IsAlphaChannel())
                {
                    // Goes through the setter, so a stored true already switches the channel and
                    // saves during construction. For example, with beta and alpha both stored as
                    // true, AlphaOptIn(true) first clears beta (channel Stable, BetaOptIn saved as
                    // false), then sets the channel to Alpha and saves.
                    AlphaOptIn = SettingsManager.Settings.AlphaOptIn;
                }
            }

            // Subscribed on the UI thread with a strong reference. This only ever sets IsSelected
            // to true; nothing in this class clears it.
            eventAggregator?.GetEvent<PubSubEvent<NavigationScreen>>().Subscribe(screen =>
            {
                if (screen == NavigationScreen.Updates)
                {
                    IsSelected = true;
                }
            }, ThreadOption.UIThread, true);

            _appUpdateService.StateChanged += (prevState, currentState) =>
            {
                // Checking is allowed only while the service is in NotStarted.
                CanCheckUpdate = currentState == AppUpdateState.NotStarted;

                if (currentState == AppUpdateState.UpdateAvailable)
                {
                    ShowUpdateInfo = true;
                }

                // Any state other than these two leaves ShowUpdateInfo unchanged.
                if (currentState == AppUpdateState.NoUpdateAvailable)
                {
                    ShowUpdateInfo = false;
                }
            };

            // The collection is filled once here, and this class adds nothing to it afterwards.
            var appUpdateStatuses = _appUpdateService.GetMonitoredAppStatus();
            UpdateStatuses = new ConcurrentSmartCollection<AppUpdateStatus>();
            UpdateStatuses.AddRange(appUpdateStatuses);
        }

        #endregion

        public ConcurrentSmartCollection<AppUpdateStatus> UpdateStatuses { get; }
        public AppSettingsManager SettingsManager { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public bool ShowUpdateInfo
        {
            get => _showUpdateInfo;
            set
            {
                SetProperty(ref _showUpdateInfo, value);
            }
        }

        public bool BetaOptIn
        {
            get => _onBetaOptIn;
            set
            {
                // Turning beta on first clears alpha. The alpha setter does not call back here
                // when given false, so the recursion stops after one step; on non-alpha builds
                // that call returns at once.
                if (value)
                    AlphaOptIn = false;
                // Setting the same value does nothing: no channel change, save or breadcrumb.
                // Turning beta off sets the channel to Stable.
                if (_onBetaOptIn != value)
                {
                    _appUpdateService.UpdateChannel = value ? UpdateChannel.Beta : UpdateChannel.Stable;
                    SetProperty(ref _onBetaOptIn, value);
                    SettingsManager.Settings.BetaOptIn = value;
                    SettingsManager.Save();
                    _telemetryService.AddBreadcrumbs($"Set beta opt in to {value}");
                }
            }
        }

        public bool CanCheckUpdate
        {
            get => _canCheckUpdate;
            set
            {
                SetProperty(ref _canCheckUpdate, value);
            }
        }

        public DelegateCommand CheckUpdateCommand => _checkUpdateCommand ?? (_checkUpdateCommand = new DelegateCommand(() =>
        {
            try
            {
                _telemetryService.AddBreadcrumbs("Checking for app updates");

                // Failures are logged, not rethrown. CanCheckUpdate is not changed here, because
                // it follows the service's state events.
                _appUpdateService.CheckUpdates(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to Check For Updates");
            }
        }).ObservesCanExecute(() => CanCheckUpdate));

        /// <summary>
        /// The parameter is ignored, so every status leads to the same screen.
        /// </summary>
        public DelegateCommand<AppUpdateStatus> SeeMoreDetailsCommand => _seeMoreDetailsCommand ?? (_seeMoreDetailsCommand = new DelegateCommand<AppUpdateStatus>((AppUpdateStatus appStatus) =>
        {
            _eventAggregator.GetEvent<SelectedModuleEvent>().Publish(ScreenType.ThreatProtectionPro);
        }));

        public bool AlphaOptIn
        {
            get => _onAlphaOptIn;
            set
            {
                // Has no effect on builds outside the alpha channel, including when called from
                // BetaOptIn.
                if (!AppBase.IsAlphaChannel())
                    return;
                // Mirrors BetaOptIn, so at most one of the two stays true. Unlike beta, this adds
                // no breadcrumb.
                if (value)
                    BetaOptIn = false;
                if (_onAlphaOptIn != value)
                {
                    _appUpdateService.UpdateChannel = value ? UpdateChannel.Alpha : UpdateChannel.Stable;
                    SetProperty(ref _onAlphaOptIn, value);
                    SettingsManager.Settings.AlphaOptIn = value;
                    SettingsManager.Save();
                }
            }
        }

        public bool InternalBetaOptIn
        {
            get => _internalBetaOptIn;
            set
            {
                // Acts only on internal beta builds. It does not touch beta or alpha, and turning
                // it off sets the channel to Stable.
                if (!AppBase.IsInternalBeta())
                    return;

                if (_internalBetaOptIn != value)
                {
                    _appUpdateService.UpdateChannel = value ? UpdateChannel.InternalBeta : UpdateChannel.Stable;
                    SetProperty(ref _internalBetaOptIn, value);
                    SettingsManager.Settings.InternalBetaOptIn = value;
                    SettingsManager.Save();
                    _telemetryService.AddBreadcrumbs($"Set internal beta opt in to {value}");
                }
            }
        }

        public bool IsBetaToggleVisible
        {
            get => _isBetaToggleVisible;
            private set => SetProperty(ref _isBetaToggleVisible, value);
        }

        public bool IsAlphaToggleVisible
        {
            get => _isAlphaToggleVisible;
            private set => SetProperty(ref _isAlphaToggleVisible, value);
        }

        public bool IsInternalBetaToggleVisible
        {
            get => _isInternalBetaToggleVisible;
            private set => SetProperty(ref _isInternalBetaToggleVisible, value);
        }
    }
}
