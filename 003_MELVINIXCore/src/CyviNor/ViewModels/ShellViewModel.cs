/*
 * Drives the main window: it switches the shell content between the login, main and progress views
 * as VPN SDK authentication events arrive, mirrors connection status into bindable text, and shows
 * tray balloons on connect and disconnect. The constructor restores the saved window size,
 * position and state from the settings manager, and SaveWindowState writes them back when the
 * window is hidden, maximized or the application exits. Window commands route through
 * ToggleWindowState, HideWindow and ExitApplication. Closing follows the configured close style.
 * Exiting first polls the ExitConfirmationRequested handlers, then disposes the SDK, saves
 * settings and shuts down. The fields _isTerminating and _previousAuthStatus are shared state that
 * stop re-entrant exits and filter repeated authentication events.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Extensions;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Extensions;
using MELVINIX.Core.Services;
using MELVINIX.Orchestrator.Core.Services;
using MELVINIX.Services.Dialogs.Dtos;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.Telemetry.Services;
using CyviNor.Common.Enums;
using CyviNor.Common.Interface;
using CyviNor.Controls;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Helpers;
using CyviNor.Model;
using CyviNor.Modules.Login.Views;
using CyviNor.Modules.Main.Views;
using CyviNor.Services;
using CyviNor.Settings;
using CyviNor.Utils;
using CyviNor.ViewModels.Services;
using CyviNor.Views;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using UILib.Utils;
using VpnSDK;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using Resources = MELVINIX.Assets.Strings;

namespace CyviNor.ViewModels
{
  public class ShellViewModel : BindableBase, IShellViewModel, IFlagProvider
  {
    /// <summary>
    /// Raised by ExitApplication one handler at a time with a shared ref flag; any handler that
    /// sets the flag to true stops the exit.
    /// </summary>
    public event ExitConfirmationRequestedHandler ExitConfirmationRequested;

    private string _title = Resources.AppTitle;
    private bool _isFastConnectViewHidden = true;
    /// <summary>
    /// Starts at Failed, so an initial Failed event from the SDK counts as a repeat and is ignored;
    /// the first different status, e.g. InProgress, is the first one acted on.
    /// </summary>
    private VpnSDK.Enums.AuthenticationStatus _previousAuthStatus = VpnSDK.Enums.AuthenticationStatus.Failed;
    private readonly MainView _mainView;
    private readonly LoginView _loginView;
    private readonly IDialogService _dialogs;
    private readonly IEventAggregator _eventAggregator;
    private readonly Window _mainWindow;
    private readonly FlagsManager _flagsManager;
    private readonly UserAccountService _accountService;
    private readonly ITelemetryService _telemetryService;
    private readonly SpotlightNavigatorService _spotlightNavigatorService;
    private readonly ILogger _logger;
    /// <summary>
    /// Set while PerformApplicationExit runs, so a second quit request during the awaited SDK
    /// disposal returns early.
    /// </summary>
    private bool _isTerminating;
    private string _secondTitle;
    private System.Windows.Controls.UserControl _mainContent;
    private bool _isAuthenticated;
    private bool _isAuthenticationInProgress;
    private string _connectionStatusText;
    private string _progressText;
    private IConnectionInfo _connectionInfo;
    private DelegateCommand _showFastConnectViewCommand;
    private DelegateCommand _closeWindowCommand;
    private DelegateCommand _quitApplicationCommand;
    private DelegateCommand _showServersCommand;
    private DelegateCommand _showWindowCommand;
    private DelegateCommand _toggleWindowStateCommand;
    private DelegateCommand _minimizeWindowCommand;
    private DelegateCommand _maximizeWindowCommand;
    private DelegateCommand<KeyboardShortcutType?> _gestureCommand;
    private FastConnectView _fastConnectView;
    private bool _isBusy;
    private InProgressView _inProgressView;
    private bool _blurBusyOverlay;
    private CommandLineHelper _commandLine;

    /// <summary>
    /// DI constructor
    /// </summary>
    public ShellViewModel(LocationService locationService,
                          ConnectionService connectionService,
                          MainView mainView,
                          LoginView loginView,
                          ISDKInternal sdk,
                          IDialogService dialogs,
                          IEventAggregator eventAggregator,
                          ILoggerProvider loggerProvider,
                          AppSettingsManager settingsManager,
                          NarratorService narratorService,
                          AppListProvider appListProvider,
                          AppCacheManager appCacheManager,
                          DomainCacheManager domainCacheManager,
                          FlagsManager flagsManager,
                          InProgressView inProgressView,
                          UserAccountService accountService,
                          CommandLineHelper commandLine,
                          ITelemetryService telemetryService,
                          SpotlightNavigatorService spotlightNavigatorService,
                          SystemTrayIconProvider systemTrayIconProvider)
    {
      Guard.Requires.NotNull(locationService, nameof(locationService));
      Guard.Requires.NotNull(connectionService, nameof(connectionService));
      Guard.Requires.NotNull(mainView, nameof(mainView));
      Guard.Requires.NotNull(loginView, nameof(loginView));
      Guard.Requires.NotNull(sdk, nameof(sdk));
      Guard.Requires.NotNull(dialogs, nameof(dialogs));
      Guard.Requires.NotNull(eventAggregator, nameof(eventAggregator));
      Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
      Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
      Guard.Requires.NotNull(narratorService, nameof(narratorService));
      Guard.Requires.NotNull(appListProvider, nameof(appListProvider));
      Guard.Requires.NotNull(appCacheManager, nameof(appCacheManager));
      Guard.Requires.NotNull(domainCacheManager, nameof(domainCacheManager));
      Guard.Requires.NotNull(flagsManager, nameof(flagsManager));
      Guard.Requires.NotNull(accountService, nameof(accountService));
      Guard.Requires.NotNull(commandLine, nameof(commandLine));
      Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
      Guard.Requires.NotNull(spotlightNavigatorService, nameof(spotlightNavigatorService));
      Guard.Requires.NotNull(systemTrayIconProvider, nameof(systemTrayIconProvider));

      SDK = sdk;
      LocationService = locationService;
      NarratorService = narratorService;
      SettingsManager = settingsManager;
      ConnectionService = connectionService;
      SystemTrayIconProvider = systemTrayIconProvider;
      _dialogs = dialogs;
      _eventAggregator = eventAggregator;
      _loginView = loginView;
      _mainView = mainView;
      _flagsManager = flagsManager;
      _accountService = accountService;
      _inProgressView = inProgressView;
      _telemetryService = telemetryService;
      _logger = loggerProvider.CreateLogger(nameof(ShellViewModel));
      _spotlightNavigatorService = spotlightNavigatorService;

      // Parse command line regardless of wether an existing process already exists.
      // This will ensure any notifications sent to us will already have command line args before they are acted on.
      _commandLine = commandLine;
      _commandLine.Parse(Environment.GetCommandLineArgs());

      // Handlers are attached before the login view becomes the content; until an Authenticated
      // status arrives, the shell keeps showing the login view.
      SDK.AuthenticationStatusChanged += SDK_AuthenticationStatusChanged;
      SDK.VpnConnectionStatusChanged += SDK_VpnConnectionStatusChanged;

      MainContent = _loginView;
      // Application.Current or its MainWindow can be null, in which case all window restoration
      // below is skipped and the window commands do nothing.
      _mainWindow = System.Windows.Application.Current?.MainWindow;
      if(_mainWindow is not null)
      {
        // Ensure window size/pos will be restored to previous state when started.
        _mainWindow.WindowState = SettingsManager.Settings.Window.WindowState;
        // A saved top coordinate is taken to mean that all four bounds were saved, since
        // SaveWindowState writes them together.
        if (SettingsManager.Settings.Window.WindowTop != null)
        {
          // The rectangle is used only for the on-screen test; casting truncates fractional
          // coordinates, e.g. a left of 120.7 becomes 120.
          Rectangle rect = new Rectangle((int)SettingsManager.Settings.Window.WindowLeft.Value,
                                         (int)SettingsManager.Settings.Window.WindowTop.Value,
                                         (int)SettingsManager.Settings.Window.WindowWidth.Value,
                                         (int)SettingsManager.Settings.Window.WindowHeight.Value);

          // Always restore our window size regardless of where the previous window was positioned
          _mainWindow.Width = SettingsManager.Settings.Window.WindowWidth.Value;
          _mainWindow.Height = SettingsManager.Settings.Window.WindowHeight.Value;

          // Only restore the screen position if the saved area is still on screen
          if(WindowHelper.IsRectangleOnScreen(rect))
          {
            _mainWindow.Top = SettingsManager.Settings.Window.WindowTop.Value;
            _mainWindow.Left = SettingsManager.Settings.Window.WindowLeft.Value;
          }
          else
          {
            // Off-screen saved positions are not reused. The window is first parked at 0,0 so it
            // stays reachable even if centering throws.
            _mainWindow.Top = 0;
            _mainWindow.Left = 0;
            TryCenterWindow();
          }
        }
        else
        {
          // Since we have no saved position to show our window, make sure it is set so our window is centered.
          _mainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Ensure window is hidden (usually on startup, so user can access it from systray) if necessary:
        if (SettingsManager.Settings.StartAppHiddenOnWindowsStartup)
        {
          // Runs after the saved state has been applied, so Minimized overrides it for this
          // session; nothing is saved here, so the stored state is kept.
          HideWindow();
        }
      }

      // Initial text shown before any SDK connection event arrives.
      ConnectionStatus = Resources.Disconnected;
      RefreshSecondTitle();
      // Only a culture change is handled, so that the non-admin label is read again from resources
      // in the new language.
      SettingsManager.Settings.PropertyChanged += (s, e) =>
      {
        if (e.PropertyName == nameof(AppSettings.Culture))
        {
          RefreshSecondTitle();
        }
      };

      // Subscribed before LoadAsync so that a fast completion is not missed; the app list loads
      // only after the app cache finishes. None of these loads is awaited, so the constructor
      // returns while they run.
      appCacheManager.LoadCompleted += () => appListProvider.LoadAsync();
      appCacheManager.LoadAsync();
      domainCacheManager.LoadAsync();
      _flagsManager.LoadAsync();
    }

    /// <summary>
    /// Each command is created on first access and cached in its field, so bindings reuse a single
    /// instance.
    /// </summary>
    public DelegateCommand MinimizeWindowCommand => _minimizeWindowCommand ?? (_minimizeWindowCommand = new DelegateCommand(() =>
    {
      if (_mainWindow is not null)
      {
        _mainWindow.WindowState = WindowState.Minimized;
      }
    }));

    public DelegateCommand MaximizeWindowCommand => _maximizeWindowCommand ?? (_maximizeWindowCommand = new DelegateCommand(() =>
    {
      if (_mainWindow is not null)
      {
        // XOR toggles between Normal and Maximized: Normal (0) ^ Maximized (2) gives Maximized,
        // and Maximized ^ Maximized gives Normal. The new state is saved at once.
        _mainWindow.WindowState ^= WindowState.Maximized;
        SaveWindowState();
      }
    }));

    public DelegateCommand ShowServersCommand => _showServersCommand ?? (_showServersCommand = new DelegateCommand(() =>
    {
      _logger.LogInformation("User invoked server list from fast connect window. Hiding spotlight...");
      // The spotlight is hidden before the Servers screen is published and the main window is
      // restored.
      _spotlightNavigatorService.IsSpotlightVisible = false;
      _eventAggregator?.GetEvent<SelectedModuleEvent>().Publish(global::CyviNor.Enums.ScreenType.Servers);
      // restoreOnly true means the window is always shown and never minimized, even if it is
      // already visible.
      ToggleWindowState(true);
    }));

    public DelegateCommand QuitApplicationCommand => _quitApplicationCommand ?? (_quitApplicationCommand = new DelegateCommand(async () =>
    {
      await ExitApplication();
    }));

    public DelegateCommand CloseWindowCommand => _closeWindowCommand ?? (_closeWindowCommand = new DelegateCommand(async () =>
    {
      // CloseStyle selects one of three behaviours. The dialog case stores the user's choice in
      // CloseStyle, so later closes take the matching branch directly.
      if (SettingsManager.Settings.CloseStyle == ApplicationCloseType.ShowDialogAndAsk)
      {
        // Quit maps to OK and Hide maps to Cancel, with Hide as the default button.
        var buttons = new List<DialogAction> { DialogActionHelper.CreateButton(Resources.ChooseCloseActionQuit, ButtonResult.OK, ResourceHelper.CancelButton), DialogActionHelper.CreateButton(Resources.ChooseCloseActionHide, ButtonResult.Cancel, ResourceHelper.SecondaryButton, isDefault: true) };
        _dialogs.ShowDialog(Resources.ChooseCloseAction, Resources.ChooseCloseActionMessage, callback: async result =>
        {
          // Any other result, such as a dismissed dialog, leaves both the style and the window
          // unchanged.
          if (result.Result == ButtonResult.Cancel)
          {
            SettingsManager.Settings.CloseStyle = ApplicationCloseType.HideToSystemTray;
            // State is saved before hiding because HideWindow minimizes the window, and
            // SaveWindowState stores bounds only in the Normal state.
            SaveWindowState();
            HideWindow();
          }
          else if (result.Result == ButtonResult.OK)
          {
            SettingsManager.Settings.CloseStyle = ApplicationCloseType.QuitApplication;
            await ExitApplication();
          }
        }, buttons: buttons);
      }
      else if (SettingsManager.Settings.CloseStyle == ApplicationCloseType.HideToSystemTray)
      {
        SaveWindowState();
        HideWindow();
      }
      else
      {
        await ExitApplication();
      }
    }));

    public DelegateCommand<KeyboardShortcutType?> GestureCommand => _gestureCommand ?? 
      (_gestureCommand = new DelegateCommand<KeyboardShortcutType?>
                             (gesture => _eventAggregator.GetEvent<KeyboardShortcutEvent>().Publish(gesture), _ => IsAuthenticated));

    public DelegateCommand ShowFastConnectViewCommand => _showFastConnectViewCommand ?? (_showFastConnectViewCommand = new DelegateCommand(() =>
    {
      // The fast connect view is built once with this view model and then reused; later calls only
      // clear the hidden flag.
      if (_fastConnectView is null) _fastConnectView = new FastConnectView(this);
      IsFastConnectViewHidden = false;
    }));

    public DelegateCommand ShowWindowCommand => _showWindowCommand ?? (_showWindowCommand = new DelegateCommand(() =>
    {
      ToggleWindowState(true);
    }));

    /// <summary>
    /// The method group binds to the parameterless overload, which minimizes a visible window and
    /// restores a minimized one.
    /// </summary>
    public DelegateCommand ToggleWindowStateCommand => _toggleWindowStateCommand ?? (_toggleWindowStateCommand = new DelegateCommand(ToggleWindowState));

    public bool IsFastConnectViewHidden
    {
      get { return _isFastConnectViewHidden; }
      set
      {
        // Unlike the other properties, this setter raises change notification even when the value
        // is unchanged.
        _isFastConnectViewHidden = value;
        RaisePropertyChanged(nameof(IsFastConnectViewHidden));
      }
    }

    public System.Windows.Controls.UserControl MainContent
    {
      get => _mainContent;
      set => SetProperty(ref _mainContent, value);
    }

    public string Title
    {
      get => _title;
      set => SetProperty(ref _title, value);
    }

    public string SecondTitle
    {
      get => _secondTitle;
      set => SetProperty(ref _secondTitle, value);
    }

    public bool IsAuthenticated
    {
      get => _isAuthenticated;
      set => SetProperty(ref _isAuthenticated, value);
    }

    public bool IsAuthenticationInProgress
    {
      get => _isAuthenticationInProgress;
      set => SetProperty(ref _isAuthenticationInProgress, value);
    }

    public AppSettingsManager SettingsManager { get; }

    public string ConnectionStatus
    {
      get => _connectionStatusText;
      set => SetProperty(ref _connectionStatusText, value);
    }

    public string ProgressText
    {
      get => _progressText;
      set => SetProperty(ref _progressText, value);
    }

    public LocationService LocationService { get; }

    public NarratorService NarratorService { get; }

    public ConnectionService ConnectionService { get; }

    public SystemTrayIconProvider SystemTrayIconProvider { get; }

    public ISDKInternal SDK { get; set; }

    public bool IsBusy
    {
      get => _isBusy;
      set => SetProperty(ref _isBusy, value);
    }

    public bool BlurBusyOverlay
    {
      get => _blurBusyOverlay;
      set => SetProperty(ref _blurBusyOverlay, value);
    }

    /// <summary>
    /// Static entry point for code that holds no reference to the shell. It finds the view model
    /// through the main window's DataContext and does nothing if that is not a ShellViewModel.
    /// BlurBusyOverlay is set on the calling thread, while IsBusy is marshalled to the display
    /// thread.
    /// </summary>
    public static void SetShellBusyState(bool busyState, bool blurBackground = true)
    {
      if (System.Windows.Application.Current?.MainWindow?.DataContext is ShellViewModel shellVM)
      {
        shellVM.BlurBusyOverlay = blurBackground;
        UIHelper.RunOnDisplayThread(() => shellVM.IsBusy = busyState);
      }
    }

    void IShellViewModel.ShowProgress(string message)
    {
      // The text is set before the view swap, so the progress view already shows the message when
      // it appears.
      ProgressText = message;
      MainContent = _inProgressView;
      // SetProperty raises nothing when the progress view is already the content, so the
      // notification is raised explicitly to refresh bindings anyway.
      RaisePropertyChanged(nameof(MainContent));
    }

    public async Task<ImageSource> GetFlagAsync(string countryCode)
    {
      // Delegates to the flags manager, whose loading is started in the constructor.
      return await _flagsManager.GetFlagAsync(countryCode);
    }

    public void ToggleWindowState()
    {
      ToggleWindowState(false);
    }

    public void ToggleWindowState(bool restoreOnly)
    {
      if (_mainWindow is not null)
      {
        // Only a window that is not minimized, with restoreOnly false, gets minimized. A tray
        // toggle therefore minimizes a visible window and restores a minimized or hidden one.
        if(!restoreOnly && _mainWindow.WindowState != WindowState.Minimized)
        {
          _mainWindow.WindowState = WindowState.Minimized;
        }
        else
        {
          _mainWindow.Show();
          // Turning Topmost on and then off brings the window in front of others without leaving
          // it pinned on top.
          _mainWindow.Topmost = true;
          _mainWindow.Topmost = false;
          _mainWindow.Activate();
          _mainWindow.Focus();
          _mainWindow.ShowInTaskbar = true;
          // A saved Minimized state maps to Normal, so a restore never lands back in the minimized
          // state; a saved Maximized state stays Maximized.
          _mainWindow.WindowState = SettingsManager.Settings is null || SettingsManager.Settings.Window.WindowState == WindowState.Minimized ? WindowState.Normal :
                                    SettingsManager.Settings.Window.WindowState;
        }
      }
    }

    public async Task RestartApplication()
    {
      _logger.LogInformation("Restarting application...");

      // Exit runs first so that SDK disposal and the settings save happen before the new instance
      // is started.
      await ExitApplication();
      ProcessUtils.SafeStart(PathHelper.GetApplicationFilePath());
    }

    private void TryCenterWindow()
    {
      try
      {
        // If centering fails, the window stays where the caller left it, which is 0,0 when called
        // from the constructor.
        WindowHelper.CenterWindowOnCurrentScreen(System.Windows.Application.Current.MainWindow);
      }
      catch
      {
        _logger.LogInformation("Failed to center the window.");
      }
    }

    private void HideWindow()
    {
      var mainWindow = System.Windows.Application.Current?.MainWindow;
      if (mainWindow is not null)
      {
        // Every application window is hidden, not just the main one. The main window is then
        // minimized, so a later ToggleWindowState takes its restore branch.
        foreach (Window window in System.Windows.Application.Current?.Windows)
        {
          window.Hide();
        }

        mainWindow.WindowState = WindowState.Minimized;
      }
    }

    private async Task ExitApplication()
    {
      // Guards against re-entry while a previous exit is still awaiting SDK disposal.
      if (_isTerminating)
      {
        _logger.LogDebug("Application exit already in progress");
        return;
      }

      try
      {
        var cancel = false;
        if (ExitConfirmationRequested is not null)
        {
          // Handlers run one at a time on the same flag, so the first one that cancels ends the
          // loop and later handlers are never asked.
          foreach (ExitConfirmationRequestedHandler handler in ExitConfirmationRequested.GetInvocationList())
          {
            handler(ref cancel);
            if (cancel)
            {
              _logger.LogInformation("Application exit cancelled by module");
              return;
            }
          }
        }

        await PerformApplicationExit();
      }
      catch (Exception ex)
      {
        // A throwing handler does not block the exit: the error is logged and the exit proceeds.
        _logger.LogError(ex, "Error during exit confirmation - proceeding with exit anyway");
        await PerformApplicationExit();
      }
    }

    private async Task PerformApplicationExit()
    {
      _isTerminating = true;

      try
      {
        // Disposal errors are swallowed, so the window state is still saved and the application
        // still shuts down.
        await SDK.DisposeAsync();
      }
      catch
      {
      }

      //We save window state.
      //This status will be restored in the constructor when the app is launched again:
      SaveWindowState(true);

      try
      {
        // Shutdown errors are swallowed too; the terminating flag is cleared afterwards either
        // way.
        System.Windows.Application.Current?.Shutdown();
      }
      catch
      {
      }

      _isTerminating = false;
    }

    private void SaveWindowState(bool saveNow = false)
    {
      if (_mainWindow is null)
      {
        return;
      }

      //We save this in a custom settings file so we can maintain this naturally:
      if (_mainWindow.WindowState == WindowState.Normal)
      {
        // Bounds are written only in the Normal state, so a maximized or minimized size never
        // replaces the restore bounds; WindowState itself is saved every time.
        SettingsManager.Settings.Window.WindowTop = _mainWindow.Top;
        SettingsManager.Settings.Window.WindowLeft = _mainWindow.Left;
        SettingsManager.Settings.Window.WindowWidth = _mainWindow.Width;
        SettingsManager.Settings.Window.WindowHeight = _mainWindow.Height;
      }

      SettingsManager.Settings.Window.WindowState = _mainWindow.WindowState;

      //We need to do an actual save to file so restarting applies this setting:
      try
      {
        // saveNow is passed through; the exit path passes true and other callers use the default
        // false. Write failures are ignored, so hiding or closing still proceeds.
        SettingsManager.Save(saveNow);
      }
      catch
      {
      }
    }

    private async void SDK_AuthenticationStatusChanged(object? sender, VpnSDK.Enums.AuthenticationStatus authStatus)
    {
      if (_previousAuthStatus == authStatus)
        return; // Authentication-status event may fire duplicate.

      // Recorded before any await, so a repeated status that arrives during the awaits below is
      // filtered out.
      _previousAuthStatus = authStatus;

      IsAuthenticationInProgress = authStatus == VpnSDK.Enums.AuthenticationStatus.InProgress;

      // If the user was authenticated and receives a failed status, then the session has expired,
      // and for protection purposes we will disconnect the user and end their session.
      if (IsAuthenticated && authStatus == VpnSDK.Enums.AuthenticationStatus.Failed)
      {
        // Cleared first, so gestures and other bindings see the session as ended while the
        // disconnect and the dialog run.
        IsAuthenticated = false;

        // Prompt user about expired session.
        ClearStoredCredentials();
        // The order is: credentials cleared, VPN disconnected, then the dialog. A disconnect error
        // is logged and recorded, but the dialog is still shown.
        var buttons = new List<DialogAction> { DialogActionHelper.CreateButton(Resources.OK, ButtonResult.OK, ResourceHelper.SecondaryButton) };

        try
        {
          await SDK.Disconnect();
        }
        catch (Exception e)
        {
          _logger.LogError(e, "Disconnect on session expiry failed.");
          _telemetryService.RecordException(e);
        }

        _dialogs.ShowDialog(Resources.SessionExpired, Resources.SessionExpiredMessage, callback: async result =>
        {
          if (result.Result == ButtonResult.OK)
          {
            // Logout and the telemetry event happen only when the user presses OK.
            await _accountService.Logout();

            List<KeyValuePair<string, string>> tagProperties = new List<KeyValuePair<string, string>>
            {
              new("from_screen", LogOutActionType.SessionExpired.GetDescription())
            };
            _telemetryService.RecordEvent("Logout", tagProperties);

            // authStatus is Failed on this path, so the window is restored if the app started
            // hidden or was saved as minimized.
            ShowErrorMessageOnAuthenticationFailure(authStatus);
          }
        }, buttons: buttons);
      }
      else
      {
        // Any status other than Authenticated, including InProgress, counts as not authenticated.
        // Authenticated leads to Home navigation, the main view and an Active account status;
        // InProgress shows the login view with IsAuthenticationInProgress true.
        IsAuthenticated = authStatus == VpnSDK.Enums.AuthenticationStatus.Authenticated;
        if (IsAuthenticated)
        {
          // Default navigation to home on successful login. This ensures the login screen doesn't persist in view in certain
          // windows-user scenarios.
          _eventAggregator?.GetEvent<SelectedModuleEvent>().Publish(global::CyviNor.Enums.ScreenType.Home);
        }

        MainContent = IsAuthenticated ? _mainView : _loginView;

        if(IsAuthenticated)
        {
          ConnectionService.UserAccountStatus = AccountStatus.Active;
        }

        ShowErrorMessageOnAuthenticationFailure(authStatus);
      }
    }

    private void ShowErrorMessageOnAuthenticationFailure(VpnSDK.Enums.AuthenticationStatus authStatus)
    {
      // Brings the window up after a failed login only when the user may not see it, that is when
      // the app started hidden or the saved state is Minimized.
      if ((SettingsManager.Settings.StartAppHiddenOnWindowsStartup || SettingsManager.Settings.Window.WindowState == WindowState.Minimized) &&
          authStatus == VpnSDK.Enums.AuthenticationStatus.Failed)
      {
      
        ToggleWindowState(true);
      }
    }

    private void SDK_VpnConnectionStatusChanged(object? sender, VpnSDK.Enums.ConnectionStatus previous, VpnSDK.Enums.ConnectionStatus current)
    {
      // Other statuses leave the text unchanged, and only Connected and Disconnected can produce a
      // balloon.
      switch (current)
      {
        case VpnSDK.Enums.ConnectionStatus.Connected:
          ConnectionStatus = Resources.Connected;
          // The value is kept after a disconnect, so the Disconnected balloon names the last
          // connected location.
          _connectionInfo = SDK?.ActiveConnectionInformation;
          DisplayNotification(previous, current);
          break;
        case VpnSDK.Enums.ConnectionStatus.Connecting:
          ConnectionStatus = Resources.Connecting;
          break;
        case VpnSDK.Enums.ConnectionStatus.Disconnected:
          ConnectionStatus = Resources.Disconnected;
          DisplayNotification(previous, current);
          break;
        case VpnSDK.Enums.ConnectionStatus.Disconnecting:
          ConnectionStatus = Resources.Disconnecting;
          break;
      }
    }

    private void RefreshSecondTitle()
    {
      // The text is set only for a non-elevated SDK; when elevated, SecondTitle keeps its null
      // default. The empty string stands in for a missing resource.
      if(!SDK.IsElevated)
      {
        SecondTitle = Resources.NonAdminMode ?? "";
      }
    }

    private void ClearStoredCredentials()
    {
      // Both values are blanked and saved immediately, so the expired credentials are no longer
      // held in settings.
      SettingsManager.Settings.User.Username = string.Empty;
      SettingsManager.Settings.User.Password = string.Empty;
      SettingsManager.Save();
    }

    private void DisplayNotification(VpnSDK.Enums.ConnectionStatus previousStatus, VpnSDK.Enums.ConnectionStatus currentStatus)
    {
      // No balloon is shown before the first successful connection, since _connectionInfo is set
      // only on Connected.
      if (_connectionInfo is null)
        return;

      // Skips building the location when every notification type is disabled.
      if (!(SettingsManager.Settings.OnConnectedNotification ||
           SettingsManager.Settings.OnTerminatedNotification ||
           SettingsManager.Settings.OnUnexpectedDisconnectionNotification))
        return;

      // Double hop shows the entry and exit locations, while other modes show a single location; a
      // null result ends without a balloon.
      ILocationComponent? balloonLocation = _connectionInfo.RoutingMode == VpnRoutingMode.DoubleHop ? DoubleHopDestination.Create(_connectionInfo.DoubleHop?.EntryLocation, _connectionInfo.DoubleHop?.ExitLocation)
                                                                                                            : SingleHopDestination.Create(_connectionInfo.LocationComponent);
      if (balloonLocation is null)
      {
        return;
      }

      // For example, Connected gives the connected balloon if it is enabled. Disconnected after
      // Disconnecting is treated as a user-ended session. Disconnected straight after Connected is
      // treated as unexpected, and that balloon names no location. Every other combination yields
      // an empty message.
      var balloonMessage = currentStatus switch
      {
        VpnSDK.Enums.ConnectionStatus.Connected => SettingsManager.Settings?.OnConnectedNotification == true ? string.Format(Resources.ConnectedBalloon, $"{balloonLocation}") : string.Empty,
        VpnSDK.Enums.ConnectionStatus.Disconnected => previousStatus switch
        {
          VpnSDK.Enums.ConnectionStatus.Disconnecting => SettingsManager.Settings?.OnTerminatedNotification == true ? string.Format(Resources.DisconnectedBalloon, $"{balloonLocation}") : string.Empty,
          VpnSDK.Enums.ConnectionStatus.Connected => SettingsManager.Settings?.OnUnexpectedDisconnectionNotification == true ? Resources.DisconnectedUnexpectedlyBalloon : string.Empty,
          _ => string.Empty
        },
        _ => string.Empty,
      };

      if (!string.IsNullOrEmpty(balloonMessage))
      {
        // Shown through the tray notification icon with the info icon.
        NotificationIcon.ShowImmediate(Resources.BalloonNotificationTitle, balloonMessage, System.Windows.Forms.ToolTipIcon.Info);
      }
    }
  }
}
