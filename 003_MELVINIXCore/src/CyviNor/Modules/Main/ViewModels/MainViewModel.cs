/*
 * Shell view model for the main window. It tracks which registered module is selected, shows that
 * module's View as MainContent, and works out the transition and header for it. Navigation comes
 * from keyboard shortcuts, from SelectedModuleEvent published by other view models such as the
 * tutorial, and from the Home module's registration, and all of these end in the SelectedModule
 * setter. It also toggles the tutorial overlay on authentication changes and ShowTutorialEvent,
 * sets navigation badges from a tuple event, and shows NotificationEvent messages in a message
 * box.
 */
using MELVINIX.Common.Enums;
using MELVINIX.Core.Modules;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Dtos;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Services;
using CyviNor.ViewModels;
using CyviNor.ViewModels.Services;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UILib.Utils;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace CyviNor.Modules.Main.ViewModels
{
    public class MainViewModel : BindableBase
    {
        private readonly ITelemetryService _telemetryService;
        private readonly UserAccountService _userAccountService;
        private ILogger _logger;

        /// <summary>
        /// Passed straight through from the module manager; RegistrationReceived raises its change
        /// so bound menus re-read it as modules register.
        /// </summary>
        public IEnumerable<ModuleRegistration>? Modules => _moduleManager.Modules;

        private ModuleRegistration? _selectedModule;
        /// <summary>
        /// Setting null is ignored, so the current screen stays. For a new module the setter
        /// publishes its ScreenType, clears a ShowUntilSelected badge, deselects the previous
        /// module, then swaps MainContent and ShowHeader. Re-setting the same module skips the
        /// publish but still runs the rest.
        /// </summary>
        public ModuleRegistration? SelectedModule
        {
            get => _selectedModule;
            set
            {
                if (value == null)
                    return;


                if (_selectedModule != value)
                {
                    // Published only on an actual change, so listeners hear once per screen
                    // switch.
                    _aggregator.GetEvent<PubSubEvent<ScreenType>>().Publish(value.Id);
                }

                // This badge state lasts only until the screen is opened, so selecting the module
                // hides it.
                if (value?.ShowNotificationBadge == NavigationItemNotificationState.ShowUntilSelected)
                {
                    value.ShowNotificationBadge = NavigationItemNotificationState.Hide;
                }

                SetProperty(ref _selectedModule, value);

                // Only the previous module is deselected here; setting IsSelected on the new one
                // is left to the caller, as SelectModule does.
                if (_prevSelectedModule != null && _prevSelectedModule != _selectedModule)
                {
                    _prevSelectedModule.IsSelected = false;
                }
                
                // Raised while _prevSelectedModule still holds the old screen, because
                // ContentTransitionType reads it. Bindings re-reading it now see where navigation
                // came from, and the transition is in place before MainContent changes.
                RaisePropertyChanged(nameof(ContentTransitionType));
                MainContent = value?.View;
                ShowHeader = _selectedModule?.ShowHeader ?? false;
                _prevSelectedModule = _selectedModule;
            }
        }

        private ModuleRegistration? _prevSelectedModule;
        /// <summary>
        /// Leaving SecureBrowser always gives Normal; otherwise the new module's own TransitionType
        /// is used, or LeftReplace when nothing is selected. Example: going from SecureBrowser to
        /// Home gives Normal even if Home asks for another type.
        /// </summary>
        public TransitionType ContentTransitionType
        {
            get
            {
                if (_prevSelectedModule?.Id == ScreenType.SecureBrowser)
                    return TransitionType.Normal;

                return _selectedModule?.TransitionType ?? TransitionType.LeftReplace;
            }
        }

        private ModuleManager _moduleManager;
        private IEventAggregator _aggregator;
        private SubscriptionToken? _shortcutsRegistrationToken;

        private bool _showHeader = false;
        public bool ShowHeader
        {
            get => _showHeader;
            set => SetProperty(ref _showHeader, value);
        }

        private UserControl? _mainContent;
        public UserControl? MainContent
        {
            get => _mainContent;
            set => SetProperty(ref _mainContent, value);
        }
        private SubscriptionToken? _showTutorialToken;
        private SubscriptionToken? _goToModuleToken;

        private bool _isTutorialVisible = false;
        public bool IsTutorialVisible
        {
            get => _isTutorialVisible;
            set => SetProperty(ref _isTutorialVisible, value);
        }

        public ISDKInternal SDK { get; private set; }
        public AppSettingsManager SettingsManager { get; }
        public AppSettingsManager AppsettingsManager { get; private set; }
        public LocationService LocationService { get; private set; }
        public NarratorService NarratorService { get; }
        public ConnectionService ConnectionService { get; private set; }
        public SpotlightNavigatorService SpotlightNavigatorService { get; }

        private bool _isMenuExpanded = false;
        public bool IsMenuExpanded
        {
            get => _isMenuExpanded;
            set => SetProperty(ref _isMenuExpanded, value);
        }

        private IDialogService Dialogs { get; set; }

        /// <summary>
        /// In design mode the constructor returns before anything is assigned, leaving services and
        /// subscriptions unset. Otherwise every dependency except the aggregator is checked for
        /// null first.
        /// </summary>
        public MainViewModel(IEventAggregator aggregator, ISDKInternal sdk, IDialogService dialogs, LocationService locationService, NarratorService narratorService,
            ConnectionService connectionService, AppSettingsManager settingsManager, ILoggerProvider loggerProvider, ITelemetryService telemetryService,
            ModuleManager moduleManager, UserAccountService userAccountService, SpotlightNavigatorService spotlightNavigatorService)
        {
            if (UIHelper.IsInDesignMode(Application.Current.MainWindow))
                return;

            Guard.Requires.NotNull(sdk);
            Guard.Requires.NotNull(dialogs);
            Guard.Requires.NotNull(locationService);
            Guard.Requires.NotNull(narratorService);
            Guard.Requires.NotNull(connectionService);
            Guard.Requires.NotNull(settingsManager);
            Guard.Requires.NotNull(loggerProvider);
            Guard.Requires.NotNull(telemetryService);
            Guard.Requires.NotNull(moduleManager);
            Guard.Requires.NotNull(userAccountService);
            Guard.Requires.NotNull(spotlightNavigatorService);

            _logger = loggerProvider.CreateLogger("MainViewModel");

            _aggregator = aggregator;
            NarratorService = narratorService;
            _telemetryService = telemetryService;
            _moduleManager = moduleManager;
            _userAccountService = userAccountService;

            //get services
            SDK = sdk;
            // Authentication changes drive the tutorial overlay through
            // SDK_AuthenticationStatusChanged.
            SDK.AuthenticationStatusChanged += SDK_AuthenticationStatusChanged;
            LocationService = locationService;
            ConnectionService = connectionService;
            Dialogs = dialogs;
            SettingsManager = settingsManager;
            SpotlightNavigatorService = spotlightNavigatorService;

            // Subscribe to our module manageer so we know which modules are available.
            _aggregator?.GetEvent<ModuleRegistrationEvent>().Subscribe(RegistrationReceived, ThreadOption.UIThread, true);

            //keyboard shortcuts registration
            _shortcutsRegistrationToken = _aggregator?.GetEvent<KeyboardShortcutEvent>().Subscribe(HotkeyEventHandler, ThreadOption.UIThread, true);

            // Events from child/parent view models
            _showTutorialToken = _aggregator?.GetEvent<ShowTutorialEvent>().Subscribe(ShowTutorialEventHandler, ThreadOption.UIThread, true);
            // The final true asks Prism to hold strong references to the handlers, so they stay
            // subscribed without the view model tracking them elsewhere.
            _goToModuleToken = _aggregator?.GetEvent<SelectedModuleEvent>().Subscribe(SelectedModuleEventHandler, ThreadOption.UIThread, true);
            // Unlike the other subscriptions this one uses Prism's defaults, so the message box is
            // shown on the publishing thread.
            _aggregator?.GetEvent<NotificationEvent>().Subscribe(notificationMessage =>
            {
                Dialogs.ShowMessageBox(notificationMessage.Title, notificationMessage.Message);
            });

            // Badge updates arrive as a screen and state tuple on a generic PubSubEvent and are
            // unpacked into HandleNotificationBadgeEvent.
            _aggregator.GetEvent<PubSubEvent<(ScreenType screenType, NavigationItemNotificationState notificationType)>>().Subscribe(data => HandleNotificationBadgeEvent(data.screenType, data.notificationType), ThreadOption.UIThread, true);
        }

        /// <summary>
        /// Any registration refreshes Modules. The Home module is selected as soon as it registers,
        /// which makes it the first screen shown.
        /// </summary>
        private void RegistrationReceived(ModuleRegistration module)
        {
            RaisePropertyChanged(nameof(Modules));

            if (module.Id == ScreenType.Home)
            {
                SelectedModule = module;
            }
        }

        /// <summary>
        /// Logging out hides the tutorial. On login, when the user setting asks for it,
        /// ShowTutorialEvent(true) is published and comes back through the aggregator to
        /// ShowTutorialEventHandler. Other statuses change nothing.
        /// </summary>
        private void SDK_AuthenticationStatusChanged(object sender, AuthenticationStatus authStatus)
        {
            if (authStatus == AuthenticationStatus.NotAuthenticated)
            {
                IsTutorialVisible = false;
            }
            else if (authStatus == AuthenticationStatus.Authenticated && SettingsManager.Settings.User.ShowStartupTutorial)
            {
                _aggregator?.GetEvent<ShowTutorialEvent>().Publish(true);
            }
        }

        /// <summary>
        /// Shortcuts are dropped while the spotlight or tutorial is showing, or while the shell
        /// view model reports IsBusy. A null gesture, or one with no case, falls through the switch
        /// and does nothing.
        /// </summary>
        private void HotkeyEventHandler(KeyboardShortcutType? gesture)
        {
            bool isShellBusy = Application.Current?.MainWindow?.DataContext is IShellViewModel shell && shell.IsBusy;
            if (SpotlightNavigatorService.IsSpotlightVisible || IsTutorialVisible || isShellBusy)
                return;

            _logger.LogInformation("Shortcut {gesture} was pressed.", gesture);

            switch (gesture)
            {
                case KeyboardShortcutType.Connect:
                    // When CanConnect returns false the gesture is only logged.
                    if (ConnectionService.CanConnect(false))
                        ConnectionService.GestureConnectCommand.Execute();
                    else
                        _logger.LogInformation("Unable to connect using the shortcut because there's no location selected.");
                    break;

                case KeyboardShortcutType.Disconnect:
                    if (ConnectionService.CanDisconnect())
                        ConnectionService.DisconnectCommand.Execute(ConnectActionType.KeyboardShortcut);
                    else
                        _logger.LogInformation("Disconnect shortcut was triggered, but there's no active connection to disconnect from.");
                    break;

                case KeyboardShortcutType.HomeTab:
                    SelectModule(ScreenType.Home);
                    _telemetryService.RecordEvent("Shortcut Home Screen", null, null, TelemetryLevel.Basic);
                    break;

                case KeyboardShortcutType.ServerListTab:
                    SelectModule(ScreenType.Servers);
                    _telemetryService.RecordEvent("Shortcut Location Screen", null, null, TelemetryLevel.Basic);
                    break;

                case KeyboardShortcutType.SecureBrowserTab:
                    // Without SecureBrowser product access this shortcut does nothing, not even
                    // telemetry.
                    if (_userAccountService.HasAccess(ProductAccess.SecureBrowser))
                    {
                        SelectModule(ScreenType.SecureBrowser);
                        _telemetryService.RecordEvent("Shortcut Secure Browser Screen", null, null, TelemetryLevel.Basic);
                    }
                    break;

                case KeyboardShortcutType.SecurityToolsTab:
                    SelectModule(ScreenType.SecurityTools);
                    _telemetryService.RecordEvent("Shortcut Security tools Screen", null, null, TelemetryLevel.Basic);
                    break;

                case KeyboardShortcutType.AccountTab:
                    SelectModule(ScreenType.Account);
                    _telemetryService.RecordEvent("Shortcut Account Screen", null, null, TelemetryLevel.Basic);
                    break;

                case KeyboardShortcutType.SettingsTab:
                    SelectModule(ScreenType.Settings);
                    _telemetryService.RecordEvent("Shortcut Settings Screen", null, null, TelemetryLevel.Basic);
                    break;

                case KeyboardShortcutType.InformationTab:
                    SelectModule(ScreenType.Information);
                    _telemetryService.RecordEvent("Shortcut Information Screen", null, null, TelemetryLevel.Basic);
                    break;
            }
        }

        /// <summary>
        /// Looks the screen up in the module manager and ignores an unknown screen. IsSelected is
        /// set before assigning SelectedModule so the new item is marked while the setter clears
        /// the old one.
        /// </summary>
        private void SelectModule(ScreenType screen)
        {
            var module = _moduleManager.GetModule(screen);
            if (module != null)
            {
                module.IsSelected = true;
                SelectedModule = module;
            }
        }

        /// <summary>
        /// Both showing and hiding publish TutorialSetFirstSlideEvent, which TutorialViewModel
        /// answers by returning to its Home slide, so the next showing starts from the beginning.
        /// </summary>
        private void ShowTutorialEventHandler(bool isVisible)
        {
            IsTutorialVisible = isVisible;
            _aggregator?.GetEvent<TutorialSetFirstSlideEvent>().Publish();
        }

        /// <summary>
        /// Lets other view models, such as TutorialViewModel, navigate through SelectedModuleEvent.
        /// </summary>
        private void SelectedModuleEventHandler(ScreenType screen) => SelectModule(screen);

        /// <summary>
        /// Sets the badge on a registered module and ignores screens the manager does not know. A
        /// ShowUntilSelected request for the screen already open becomes Hide. Example:
        /// ShowUntilSelected for Settings while Settings is selected stores Hide; the same request
        /// while Home is selected stores ShowUntilSelected.
        /// </summary>
        private void HandleNotificationBadgeEvent(ScreenType screenType, NavigationItemNotificationState notificationType)
        {
            var module = _moduleManager.GetModule(screenType);
            if (module == null)
                return;

            var state = notificationType;
            if (SelectedModule?.Id == screenType && notificationType == NavigationItemNotificationState.ShowUntilSelected)
            {
                state = NavigationItemNotificationState.Hide;
            }

            module.ShowNotificationBadge = state;
        }
    }
}
