/*
 * Runs a tabbed in-app secure browser on WebView2. It builds one shared CoreWebView2Environment,
 * keeps up to three BrowserItem tabs in Items, and switches CurrentScreen among the access,
 * installer, session-expired and tab views. Every tab is created through AddItem; until the
 * environment exists, requests wait in a bounded queue that InitializeAsync replays after
 * CreateAsync finishes. Each tab gets a 30-second timer tied to its CancellationTokenSource, which
 * the control callbacks cancel once the tokenized secure-browser URL loads; otherwise the timer
 * shows an error and removes the tab. Account, authentication, window-state and aggregator events
 * wired in the constructor feed into these paths, and Clear resets initialization and cancels all
 * timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using UILib.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using VpnSDK.Interfaces;
using VpnSDK;
using VpnSDK.DTO;
using System.Windows.Threading;
using MELVINIX.Common.Bindings;
using CyviNor.Events;
using CyviNor.Utils;
using CyviNor.ViewModels;
using System.Runtime.CompilerServices;
using CyviNor.Services;
using MELVINIX.Core.Modules;
using MELVINIX.Core.Settings;
using Guard = UILib.Utils.Guard;
using CyviNor.Controls;
using CyviNor.Enums;
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Extensions;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Helpers;
using MELVINIX.Core.Model;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Common.Interface;
using VpnSDK.Common.Utilities;
using VpnSDK.Enums;
using ProcessUtils = MELVINIX.Common.Helpers.ProcessUtils;
using System.Windows.Controls;
using MELVINIX.Services.Dialogs.Dtos;

namespace CyviNor.Modules.Browser.ViewModels
{
    public class BrowserViewModel : BindableProperty, IBrowserEventHandler
    {
        /// <summary>
        /// Minimum time the session-expired screen stays up when the product refresh succeeds;
        /// HandleSourceChangedEvent waits out whatever part of it the refresh didn't use.
        /// </summary>
        private const int WaitTimeInMilliSeconds = 3500;
        /// <summary>
        /// Cap on open tabs; it also bounds the pending queue and the range of ids handed out by
        /// GetAvailableId.
        /// </summary>
        private const int MaximumTabs = 3;
        /// <summary>
        /// Resource key looked up by ResourceHelper.GetScript whenever a navigation completes
        /// unsuccessfully.
        /// </summary>
        private const string HideEdgeLogoScriptKey = "HideEdgeLogoScript";
        /// <summary>
        /// Set while the process-failure dialog is open so further WebView2 process failures don't
        /// stack dialogs; it is reset only in that dialog's callback.
        /// </summary>
        private bool _isAnyMessageDisplayed;
        private const string AboutBlank = "about:blank";
        /// <summary>
        /// Timeout in seconds for TaskTimeout, which multiplies it by 1000 before Task.Delay.
        /// </summary>
        private const int ThirtySeconds = 30;

        /// <summary>
        /// The tabs bound to the view; removal and Clear cancel each tab's timer before the tab
        /// leaves this collection.
        /// </summary>
        public ConcurrentSmartCollection<BrowserItem> Items { get; private set; } =
            new ConcurrentSmartCollection<BrowserItem>();

        /// <summary>
        /// Replaced in the constructor by the settings' Urls, so this initial instance only exists
        /// until then.
        /// </summary>
        private readonly UrlSettings _urlSettings = new UrlSettings();
        /// <summary>
        /// Format for each tab's Profile name; a tab with id 2 gets "Tab 2".
        /// </summary>
        private const string UserProfileNameFormat = "Tab {0}";

        private readonly UserAccountService _userAccountService;
        private readonly DialogService _dialogService;
        private readonly ITelemetryService _telemetryService;
        private readonly IEventAggregator _aggregator;
        private readonly ILogger _logger;
        private readonly AppSettingsManager _settingsManager;
        private readonly ISDKInternal _sdk;
        /// <summary>
        /// True once _userEnvironment has been created; while false, AddItem queues requests
        /// instead of creating tabs, and Clear resets it so the next InitializeAsync builds a new
        /// environment.
        /// </summary>
        private bool _isInitialized;
        private DelegateCommand _addTabCommand;
        private DelegateCommand _upgradeCommand;
        private DelegateCommand _refreshCommand;
        private DelegateCommand _initializeCommand;
        private DelegateCommand<string> _whatsSecureBrowserCommand;
        /// <summary>
        /// Shared by every tab and created once per initialization over the browser user-data
        /// folder.
        /// </summary>
        private CoreWebView2Environment _userEnvironment;
        /// <summary>
        /// (url, urlSource) pairs received before initialization, oldest first, never holding more
        /// than MaximumTabs entries.
        /// </summary>
        private readonly Queue<(string, string)> _pendingUrlRequestQueue = new Queue<(string, string)>();

        public BrowserViewModel(UserAccountService userAccountService, DialogService dialogService,
            ITelemetryService telemetryService, ILoggerProvider loggerProvider, IEventAggregator aggregator,
            ModuleManager moduleManager, AppSettingsManager settingsManager, ISDKInternal sdk)
        {
            Guard.Requires.NotNull(userAccountService, nameof(userAccountService));
            Guard.Requires.NotNull(dialogService, nameof(dialogService));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
            Guard.Requires.NotNull(aggregator, nameof(aggregator));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(moduleManager, nameof(moduleManager));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
            Guard.Requires.NotNull(sdk, nameof(sdk));


            _userAccountService = userAccountService;
            _dialogService = dialogService;
            _telemetryService = telemetryService;
            _aggregator = aggregator;
            _settingsManager = settingsManager;
            _logger = loggerProvider.CreateLogger(nameof(BrowserViewModel));
            _sdk = sdk;
            _urlSettings = settingsManager.Settings.Urls;

            // When the account's product list changes, access to the SecureBrowser product picks
            // both the screen and whether the module's menu item is enabled and visible.
            _userAccountService.PropertyChanged += (a, e) =>
            {
                if (e.PropertyName == nameof(_userAccountService.UserProducts))
                {
                    var authorized = _userAccountService.HasAccess(ProductAccess.SecureBrowser);
                    CurrentScreen = authorized
                        ? NavigationScreen.BrowserTabView
                        : NavigationScreen.BrowserNoAccessView;
                    moduleManager.SetModuleMenuItemState(ScreenType.SecureBrowser,
                        isEnabled: authorized, isVisible: authorized);
                }
            };

            // URL requests published elsewhere in the app arrive here on the UI thread and may
            // open a tab or be queued.
            _aggregator.GetEvent<PubSubEvent<(string Url, string UrlSource)>>()
                .Subscribe((args) => { HandleAddNewUrlRequest(args.Url, args.UrlSource); }, ThreadOption.UIThread);

            _aggregator.GetEvent<PubSubEvent<ScreenType>>().Subscribe((screen) =>
            {
                // Leaving the browser module refreshes the navigation dot, so it stays visible
                // while any tab still holds an active session.
                if (screen != ScreenType.SecureBrowser)
                {
                    UpdateDotNotificationState();
                }
            }, ThreadOption.UIThread);

            // Minimize or Maximize.
            WindowHelper
                .RegisterPropertyChange<WindowState>(Window.WindowStateProperty,
                    state => { HandleApplicationWindowStateChangedEvent(state); });

            _sdk.AuthenticationStatusChanged += (a, state) =>
            {
                // On sign-out all tabs and their timers are dropped and the navigation dot is
                // hidden; the pending URL queue is not touched here.
                if (state == AuthenticationStatus.NotAuthenticated)
                {
                    Clear();
                    _aggregator.GetEvent<PubSubEvent<(ScreenType, NavigationItemNotificationState)>>()
                        .Publish((ScreenType.SecureBrowser, NavigationItemNotificationState.Hide));
                }
            };

            // Result of a runtime installation attempt; only Success resets the browser and shows
            // the tab view.
            _aggregator?.GetEvent<PubSubEvent<WebView2StatusCode>>()
                .Subscribe((args) => { HandleWebView2RuntimeInstallationEvent(args); }, ThreadOption.UIThread);

            // Cancels every tab's timer and empties Items when the application exits.
            Application.Current.Exit += (a, __) => { Clear(); };
        }

        public NavigationScreen CurrentScreen
        {
            // Selects which browser view is shown; None until the first assignment.
            get => Get<NavigationScreen>(defaultValue: NavigationScreen.None);
            set => Set(value);
        }

        public bool CanAdd
        {
            // True while fewer than MaximumTabs tabs exist; recomputed after each add and each
            // removal.
            get => Get<bool>(defaultValue: false);
            set => Set(value);
        }

        public DelegateCommand AddTabCommand
        {
            get
            {
                return _addTabCommand ??= new DelegateCommand(() =>
                {
                    // AddItem may only queue the request when the environment isn't ready, yet the
                    // tab view is shown either way.
                    AddItem();
                    CurrentScreen = NavigationScreen.BrowserTabView;
                });
            }
        }

        public DelegateCommand UpgradeCommand
        {
            get
            {
                return _upgradeCommand ??= new DelegateCommand(async () =>
                {
                    // Shows the refresh view so the user can re-check access after upgrading in
                    // the external browser.
                    CurrentScreen = NavigationScreen.BrowserUpgradeRefreshView;
                    ProcessUtils.LaunchUrl(Strings.SecureBrowserUpgradeUrl);
                    _telemetryService.RecordEvent("Secure Browser upgrade");
                });
            }
        }

        public DelegateCommand RefreshCommand
        {
            get
            {
                return _refreshCommand ??= new DelegateCommand(async () =>
                {
                    // Re-reads product access; the screen then follows from the UserProducts
                    // handler in the constructor if that property changes.
                    await _userAccountService.RefreshUserProductAccess().ConfigureAwait(false);
                });
            }
        }

        public DelegateCommand InitializeCommand
        {
            get
            {
                return _initializeCommand ??= new DelegateCommand(async () =>
                {
                    // The runtime is checked before initialization, and initialization errors are
                    // logged and recorded rather than rethrown.
                    await InitializeSecureBrowser();
                });
            }
        }

        public DelegateCommand<string> WhatsSecureBrowserCommand
        {
            get
            {
                return _whatsSecureBrowserCommand ??=
                    new DelegateCommand<string>(url => ProcessUtils.LaunchUrl(url));
            }
        }

        private bool HasActiveSession()
        {
            // A tab counts as active only after HandleSourceChangedEvent saw a secure-browser URL
            // with a fragment.
            return Items.Any(item => item.HasActiveSession);
        }

        private void UpdateDotNotificationState()
        {
            // ShowAlways while any tab is active, otherwise Hide, published for the SecureBrowser
            // navigation item.
            var notificationState = HasActiveSession()
                ? NavigationItemNotificationState.ShowAlways
                : NavigationItemNotificationState.Hide;
            _aggregator.GetEvent<PubSubEvent<(ScreenType, NavigationItemNotificationState)>>()
                .Publish((ScreenType.SecureBrowser, notificationState));
        }

        private void HandleApplicationWindowStateChangedEvent(WindowState state)
        {
            // Only a minimize with at least one open tab matters; restores, maximizes and
            // minimizes with no tabs are ignored.
            if (state != WindowState.Minimized || Items.Count == 0)
            {
                return;
            }

            // A hidden main window at minimize time means the app was closed to the tray, so
            // sessions are ended instead of notified.
            if (Application.Current?.MainWindow?.IsVisible == false)
            {
                _logger.LogInformation(
                    $"User closed the application. So clearing the browser sessions; CloseStyle = {_settingsManager.Settings.CloseStyle}");
                Clear();
                CurrentScreen = NavigationScreen.AddBrowserTabView;
            }
            else
            {
                ShowActiveSessionNotification(state);
            }
        }

        private void ShowActiveSessionNotification(WindowState? state)
        {
            // All three must hold: the setting is on, a tab has an active session, and the window
            // is minimized; a null state from a missing main window fails the last check.
            if (!_settingsManager.Settings.OnMinimizeWithActiveSecureBrowserNotification ||
                !HasActiveSession() || state != WindowState.Minimized)
            {
                return;
            }

            NotificationIcon.ShowImmediate(Strings.BalloonNotificationTitle,
                Strings.MinimizeActiveSecureBrowserNotification,
                System.Windows.Forms.ToolTipIcon.Info, action: () =>
                {
                    // Clicking the balloon restores the window and selects the browser module,
                    // with both steps run on the display thread.
                    UIHelper.RunOnDisplayThread(() =>
                    {
                        WindowHelper.ShowWindow(WindowState.Normal);
                        _aggregator?.GetEvent<SelectedModuleEvent>().Publish(ScreenType.SecureBrowser);
                    });
                });
        }

        // Invoked by the user when new-tab is clicked.
        public void HandleAddNewTabEvent()
        {
            // The tip is considered before the tab is added, so it appears only when going from
            // one tab to two, and only once ever.
            ShowNewTabTip();
            AddItem();
        }

        public void HandleRemoveTabEvent(object args)
        {
            // As the correct args.Sender is a WebView2, there is no reference for the BrowserItem.
            // To prevent any changes affecting the inner browser engine, just remove the selected Item.
            if (args is not BrowserItem selectedItem) return;
            // RemoveItem cancels the tab's timer first, so a pending timeout cannot fire for a tab
            // that is already gone.
            RemoveItem(selectedItem);
            if (Items.Count == 0)
            {
                CurrentScreen = NavigationScreen.AddBrowserTabView;
            }

            // Removing one of three tabs leaves 2, which is below 3, so CanAdd becomes true again.
            CanAdd = Items.Count < MaximumTabs;
        }

        public void HandleTitleChangedEvent(object args, Uri sourceUri, string newTitle)
        {
            if (args is BrowserItem item)
            {
                item.Title = newTitle;
            }
        }

        public bool HandleNewWindowRequestedEvent(string url)
        {
            // Opens the requested URL as a new tab through AddItem, or queues it if the
            // environment isn't ready; the method always returns true.
            AddItem(url);
            return true;
        }

        public void HandleNavigationStartingEvent(object args)
        {
            if (args is BrowserItem item)
            {
                // Cleared again in HandleNavigationCompletedEvent whatever the outcome.
                item.IsNavigating = true;
            }
        }

        public async Task HandleNavigationCompletedEvent(INavigation navigation, object args, bool isSuccess)
        {
            // On a failed navigation the stored script is run in the page; a missing script is
            // only logged, and script errors are caught so IsNavigating is still reset below.
            if (!isSuccess)
            {
                try
                {
                    var hideEdgeLogoScriptValue = ResourceHelper.GetScript(HideEdgeLogoScriptKey);
                    if (!string.IsNullOrEmpty(hideEdgeLogoScriptValue))
                    {
                        await navigation?.ExecuteScriptAsync(hideEdgeLogoScriptValue);
                    }
                    else
                    {
                        _logger.LogError("For HideEdgeLogoScript key, value is null.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error while executing hide edge logo script.");
                }
            }

            if (args is BrowserItem item)
            {
                // Reset for both successful and failed navigations.
                item.IsNavigating = false;
            }
        }

        // Invoked when every param is assigned to the browser control.
        public async Task HandleInitializationCompletedAsyncEvent(object args)
        {
            try
            {
                if (args is BrowserItem item)
                {
                    // The token request is given the tab's current cancellation token, tying it to
                    // that tab's lifetime.
                    var token = await _userAccountService.GetUserToken(item.CancellationToken.Token);
                    var url = _urlSettings.SecureBrowserUrl;
                    // Without a token the plain SecureBrowserUrl is used; with one, a tab with no
                    // URL gets the in-app format holding the access token, and a tab opened for a
                    // URL gets the session format holding the token then that URL.
                    if (token != null)
                        url = item.Url == null
                            ? string.Format(_urlSettings.SecureBrowserInAppUrlFormat, token.AccessToken)
                            : string.Format(_urlSettings.SecureBrowserInAppSessionUrlFormat, token.AccessToken,
                                item.Url);
                    item.Url = url;
                    // Stops the 30-second removal timer started by AddItem and gives the tab a
                    // fresh source for any later timer.
                    CancelTimeoutTask(item);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while handling initialization completed event.");
                _telemetryService.RecordException(ex);
            }
        }

        public void HandleError(object args, string message, Exception ex, ErrorType errorType = ErrorType.Undefined)
        {
            // Every error is logged and recorded; only WebView2 initialization failures change the
            // UI.
            _logger.LogError(ex, message);
            _telemetryService.RecordException(ex);

            if (errorType == ErrorType.WebView2InitializationFailed)
            {
                HandleWebView2InitializationFailedError(ex);
            }
        }

        // Invoked when new url request is received.
        public async void HandleSourceChangedEvent(object args, Uri sourceUri, bool isNewDocument,
            INavigation navigation)
        {
            // Logout happened.
            if (sourceUri?.OriginalString?.StartsWith(Strings.SecureBrowserLoginUrl, StringComparison.OrdinalIgnoreCase) == true)
            {
                _logger.LogInformation("Something went wrong...Automatically redirected to login screen.");
                // The shell is marked busy for the whole refresh and released before returning
                // from this branch.
                ShellViewModel.SetShellBusyState(true, false);
                CurrentScreen = NavigationScreen.BrowserSessionExpiredView;

                Exception exception = null;
                // Times the sign-out and product refresh so the screen can be held for
                // WaitTimeInMilliSeconds in total.
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                try
                {
                    // Tabs are cleared before the refresh, so the browser is empty whichever way
                    // the refresh ends.
                    Clear();
                    _logger.LogInformation("Refreshing user products...");
                    await _sdk.RefreshUserProducts(default);
                }
                catch (Exception ex)
                {
                    exception = ex;
                    _logger.LogError(ex, "Error while refreshing user products...");
                }
                stopwatch.Stop();

                if (exception == null)
                {
                    _logger.LogInformation("User session is still valid.");
                    _telemetryService.RecordMessage("Automatically navigated to login page when tokens are valid.");

                    // If the refresh took 1200 ms the wait is 2300 ms; if it took 4000 ms the
                    // difference is negative and there is no wait.
                    var remainingTime = WaitTimeInMilliSeconds - stopwatch.ElapsedMilliseconds;
                    if (remainingTime > 0)
                    {
                        await Task.Delay((int)remainingTime);
                    }

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        CurrentScreen = NavigationScreen.AddBrowserTabView;
                    });
                }
                else
                {
                    // Only an OAuthException shows the session-expired dialog; any other failure
                    // leaves the session-expired screen in place.
                    if (exception is OAuthException)
                    {
                        _telemetryService.RecordMessage($"Secure Browser: Automatically navigated to login page. Error: {exception.Message}");
                        _logger.LogInformation("Displaying user session expired message...");
                        ShowSessionExpired();
                    }
                }

                ShellViewModel.SetShellBusyState(false, true);

                return;
            }

            try
            {
                // Only sources under SecureBrowserUrl are handled; any other URL leaves the tab
                // and its timer unchanged.
                if (args is BrowserItem item && sourceUri?.OriginalString?.StartsWith(_urlSettings.SecureBrowserUrl) == true)
                {
                    // A non-empty fragment marks a loaded session: the timer stops, telemetry is
                    // recorded once per tab, and the tab turns active.
                    if (!string.IsNullOrEmpty(sourceUri?.Fragment))
                    {
                        CancelTimeoutTask(item);
                        if (!item.HasRecordedFirstNavigation)
                        {
                            _telemetryService.RecordEvent("Secure Browser Session Started",
                                new Dictionary<string, string> { { "url_source", item.UrlSource } });
                            item.HasRecordedFirstNavigation = true;
                        }
                        item.HasActiveSession = true;
                        UpdateDotNotificationState();
                        ShowActiveSessionNotification(Application.Current?.MainWindow?.WindowState);
                    }
                    else
                    {
                        // Invalid urls like 'AboutBlank', 'brave://newtab/' etc are navigated to the base 'Url'.
                        // Instead of removing the item, just cancel the timeout task.
                        if (sourceUri?.OriginalString?.Equals(_urlSettings.SecureBrowserUrl) == true)
                        {
                            // The exact base URL ends the session for this tab without starting a
                            // timer.
                            CancelTimeoutTask(item);
                            item.HasActiveSession = false;
                            UpdateDotNotificationState();
                            return;
                        }
                        // Any other URL under the base with no fragment starts a 30-second timer
                        // that navigates back to the base URL unless a later fragment or base-URL
                        // change cancels it.
                        TaskTimeout(OnTimeOutNavigateToSecureBrowserUrl, ThirtySeconds, item.CancellationToken.Token,
                            navigation);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error while processing source changed event. Source = {sourceUri}");
            }
        }

        // This gets fired when the core process associated with the webview ends unexpectedly.
        public void HandleProcessFailedEvent(object args, CoreWebView2ProcessFailedEventArgs e)
        {
            // Only one failure dialog is shown at a time; failures during it return early and skip
            // the telemetry below as well.
            if (_isAnyMessageDisplayed)
            {
                return;
            }

            switch (e.ProcessFailedKind)
            {
                // These four kinds show a dialog whose callback clears all tabs and returns to the
                // add-tab view.
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                case CoreWebView2ProcessFailedKind.UnknownProcessExited:
                    _logger.LogError(
                        $"Webview2 process failed. Kind = {e.ProcessFailedKind}");
                    _isAnyMessageDisplayed = true;
                    try
                    {
                        _dialogService.ShowMessageBox(Strings.SecureBrowserClosedUnexpectedly,
                            Strings.SecureBrowserClosedUnexpectedlyMsg,
                            callback: _ =>
                            {
                                Clear();
                                CurrentScreen = NavigationScreen.AddBrowserTabView;
                                _isAnyMessageDisplayed = false;
                            });
                    }
                    catch (Exception ey)
                    {
                        _logger.LogWarning("Error while notifying the user about process failed. {0}", ey.Message);
                    }
                    break;
                default:
                    _logger.LogError(
                        $"Webview2 process failed. No action required for the process failed kind = {e.ProcessFailedKind}");
                    break;
            }

            // Telemetry is recorded for every failure kind that gets past the early return.
            _telemetryService.RecordException(new Exception("Webview2 process failed"),
                extraProperties: new Dictionary<string, object>
                {
                    { "Exit Code", $"{e.ExitCode}" },
                    { "Reason", $"{e.Reason}" },
                    { "Process Description", e.ProcessDescription },
                    { "Process Failed Kind", $"{e.ProcessFailedKind}" },
                    { "Failure Source Module Path", e.FailureSourceModulePath }
                });
        }

        private void HandleWebView2InitializationFailedError(Exception ex)
        {
            try
            {
                // The HResult is read as an unsigned code; values not defined in
                // WebView2StatusCode become UnknownError and lead to the general error dialog.
                var hexCode = (uint)ex?.HResult;
                var status = (WebView2StatusCode)(Enum.IsDefined(typeof(WebView2StatusCode), hexCode)
                    ? hexCode
                    : (uint)WebView2StatusCode.UnknownError);
                if (status == WebView2StatusCode.UnknownError)
                {
                    ShowGeneralError();
                    return;
                }

                // A missing runtime or executable clears the tabs and shows the installer; other
                // known codes change nothing on screen.
                if (status is WebView2StatusCode.RuntimeNotInstalled or WebView2StatusCode.ExecutableNotFound)
                {
                    // The screen change is queued at ContextIdle so it runs after the dispatcher
                    // has finished the work already pending from Clear.
                    UIHelper.RunOnDisplayThread(() =>
                    {
                        Clear();
                        // Force the runtime installer ui to be visible.
                        Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            CurrentScreen = NavigationScreen.BrowserRuntimeInstallerView;
                        }, DispatcherPriority.ContextIdle);
                    });
                }
            }
            catch (Exception ey)
            {
                _logger.LogError(ey, "Error while handling WebView2 initialization failure.");
                ShowGeneralError();
            }
        }

        /// <summary>
        /// The optional action runs from the dialog's callback once the user closes it; the timeout
        /// removal uses this to remove the tab.
        /// </summary>
        private void ShowGeneralError(Action onCloseAction = null)
        {
            // Show general error.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                _logger.LogError("Error in Browser viewmodel.");
                _dialogService.ShowMessageBox(Strings.Error,
                    Strings.GeneralError, false, _ => { onCloseAction?.Invoke(); });
            }, DispatcherPriority.Normal);
        }

        private void OnTimeOutNavigateToSecureBrowserUrl(params object[] args)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                // TaskTimeout passes the navigation as the first argument; the navigation itself
                // is run on the display thread.
                if (args.FirstOrDefault() is INavigation navigation)
                {
                    navigation.Navigate(_urlSettings.SecureBrowserUrl);
                }
            });
        }

        private void ShowSessionExpired()
        {
            // A single OK button; only an OK result logs out and records the logout event.
            var dialogActions = new List<DialogAction>
            {
                DialogActionHelper.CreateButton(Strings.OK, ButtonResult.OK, ResourceHelper.SecondaryButton)
            };

            _dialogService.ShowDialog(Strings.SessionExpired, Strings.SessionExpiredMessage,
                buttons: dialogActions,
                callback: async dialogResult =>
                {
                    if (dialogResult.Result == ButtonResult.OK)
                    {
                        await _userAccountService.Logout();
                        var tagProperties = new List<KeyValuePair<string, string>>()
                        {
                            new("from_screen", LogOutActionType.SessionExpired.GetDescription())
                        };
                        _telemetryService.RecordEvent("Logout", tagProperties);
                    }
                });
        }

        /// <summary>
        /// Fire-and-forget timer on the thread pool: it waits timeoutInSeconds × 1000 ms, and
        /// cancellation makes Task.Delay throw, which is caught, so the action runs only if not
        /// cancelled. The action runs off the UI thread, so both timeout actions wrap their work in
        /// RunOnDisplayThread.
        /// </summary>
        private void TaskTimeout(Action<object[]> timeoutAction, int timeoutInSeconds,
            CancellationToken cancellationToken,
            params object[] args)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(timeoutInSeconds * 1000, cancellationToken);
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        timeoutAction(args);
                    }
                }
                catch
                {
                    // ignored
                }
            });
        }

        private void RemoveItem(BrowserItem item)
        {
            // Cancelling before removal keeps a queued timeout from acting on the removed tab.
            CancelTimeoutTask(item);
            Items.Remove(item);
        }

        private void CancelTimeoutTask(BrowserItem item)
        {
            // Cancels the current source, which stops every timer already given its token, then
            // installs a new source for future timers.
            item?.CancellationToken?.Cancel();
            item.CancellationToken = new CancellationTokenSource();
        }

        private void Clear()
        {
            // Resets initialization so the next InitializeAsync creates a new environment; pending
            // queued URLs are kept.
            _isInitialized = false;
            foreach (var item in Items)
            {
                CancelTimeoutTask(item);
            }

            Items?.Clear();
        }

        private async Task InitializeSecureBrowser()
        {
            // Without the runtime the installer view is shown and no environment is created.
            if (!WebView2Helper.IsWebView2RuntimeAvailable())
            {
                CurrentScreen = NavigationScreen.BrowserRuntimeInstallerView;
                return;
            }

            try
            {
                await InitializeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while initializing browser.");
                _telemetryService.RecordException(ex);
            }
        }

        private void HandleWebView2RuntimeInstallationEvent(WebView2StatusCode errorCode)
        {
            try
            {
                if (errorCode == WebView2StatusCode.Success)
                {
                    // A new runtime means the browser starts over: tabs are cleared and the next
                    // initialization builds a fresh environment.
                    Clear();
                    _isInitialized = false;
                    CurrentScreen = NavigationScreen.BrowserTabView;
                }
                else
                {
                    _logger.LogError($"Error while installing EdgeWebView2. {errorCode}");
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error while installing EdgeWebView2.");
                _telemetryService.RecordException(exception);
            }
        }

        private string GetAppDataDirectory()
        {
            var userDataDirectory = ApplicationHelper.GetFolderPath(AppFolder.BrowserUserData);
            // CreateDirectory does nothing if the folder already exists, so this is safe to call
            // on every initialization.
            Directory.CreateDirectory(userDataDirectory);
            return userDataDirectory;
        }

        private async Task InitializeAsync()
        {
            if (_isInitialized)
            {
                return;
            }

            var userDataDirectory = GetAppDataDirectory();

            // The app culture is copied into the browser culture setting and passed as the
            // environment's language.
            _settingsManager.Settings.SecureBrowserCulture = _settingsManager.Settings.Culture;
            var options =
                new CoreWebView2EnvironmentOptions(null,
                    _settingsManager.Settings.SecureBrowserCulture);
            // A null executable folder makes CreateAsync use the installed runtime; all tabs share
            // the profile data in userDataDirectory.
            _userEnvironment = await CoreWebView2Environment.CreateAsync(null, userDataDirectory, options);
            _isInitialized = true;
            _logger.LogDebug($"Secure Browser initialized successfully.");

            // To handle the case when the user adds new urls when the secure browser is inactive.

            if (_userAccountService.HasAccess(ProductAccess.SecureBrowser))
            {
                // Runs after _isInitialized is set, so AddItem creates real tabs; without
                // SecureBrowser access the queue is kept for later.
                ProcessPendingQueue();

                // No tabs are currently navigated.
                if (Items.Count == 0)
                {
                    // With nothing queued and no tabs, one default tab is opened.
                    AddItem();
                }
            }
        }
        
        private void AddItem(string url = null, string urlSource = "User")
        {
            // Before initialization, the request is queued and replayed by ProcessPendingQueue
            // once the environment exists.
            if (!_isInitialized)
            {
                AddToPendingQueue(url, urlSource);
                _logger.LogInformation(
                    "Skipped adding new item as the Webview environment is not initialized yet.");
                return;
            }

            try
            {
                // about:blank maps to the base URL; a null URL stays null so the initialization
                // handler picks the in-app URL format.
                var localUrl = url?.Equals(AboutBlank, StringComparison.OrdinalIgnoreCase) == true ? _urlSettings.SecureBrowserUrl : url;

                // The lowest free id, reused after tabs are closed.
                var profileName = GetAvailableId();

                var item = new BrowserItem
                {
                    Id = profileName,
                    IsNavigating = true,
                    Url = localUrl,
                    Title = Strings.ApplicationName,
                    Environment = _userEnvironment,
                    Profile = string.Format(UserProfileNameFormat, profileName),
                    IsSelected = true, // navigate to this tab.
                    UrlSource = urlSource
                };

                Items.Add(item);

                CanAdd = Items.Count < MaximumTabs;

                // If the tab neither finishes initialization nor reaches a fragment URL within 30
                // seconds, a general error is shown and the tab is removed.
                TaskTimeout(OnTimeoutRemoveBrowserItem, ThirtySeconds, item.CancellationToken.Token, item);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while adding new tab item");
                _telemetryService.RecordException(e);
            }
        }

        private void OnTimeoutRemoveBrowserItem(params object[] args)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                if (args.FirstOrDefault() is BrowserItem obj)
                {
                    // The tab is removed only once the user closes the error dialog.
                    ShowGeneralError(() => HandleRemoveTabEvent(obj));
                }
            });
        }

        private void AddToPendingQueue(string url, string urlSource)
        {
            // With three requests queued, a fourth drops the oldest, so only the latest three are
            // kept.
            if (_pendingUrlRequestQueue.Count == MaximumTabs)
            {
                _pendingUrlRequestQueue.Dequeue(); // Remove the oldest request if the queue is full
            }
            _pendingUrlRequestQueue.Enqueue((url, urlSource)); // Enqueue the new request
        }

        /// <summary>
        /// Must run only after _isInitialized is true; otherwise AddItem would requeue each entry
        /// and the loop would never end.
        /// </summary>
        private void ProcessPendingQueue()
        {
            // Process queued URL requests in the order received
            while (_pendingUrlRequestQueue.Count > 0)
            {
                (var url, var urlSource) = _pendingUrlRequestQueue.Dequeue();
                AddItem(url, urlSource);
            }
        }

        private void ShowNewTabTip()
        {
            // Shown once only: the acknowledgement flag is saved before the message appears.
            if (Items.Count != 1 || _settingsManager.Settings.HasAckedBrowserNewTabTip) return;
            _settingsManager.Settings.HasAckedBrowserNewTabTip = true;
            _settingsManager.Save(false);
            _dialogService.ShowMessageBox(Strings.NewTabTipTitle, Strings.NewTabInfo,
                callback: null);
        }

        private int GetAvailableId()
        {
            // Index should start with 1;
            for (var index = 1; index <= MaximumTabs; index++)
            {
                // With ids 1 and 3 in use, index 1 is taken, 2 is free and is returned.
                var isAvailable = Items.Any(item => item.Id == index);
                if (!isAvailable)
                {
                    return index;
                }
            }

            // Reached only when ids 1 to 3 are all taken, giving 4.
            return MaximumTabs + 1;
        }

        private void HandleAddNewUrlRequest(string url, string urlSource)
        {
            // At the cap no tab is added; the user sees a message and is still taken to the
            // browser module.
            if (Items.Count >= MaximumTabs)
            {
                _dialogService.ShowMessageBox(Strings.TooManySecureBrowserSessions, Strings.TooManySecureBrowserSessionsMsg,
                    callback: null);

                _aggregator.GetEvent<SelectedModuleEvent>().Publish(ScreenType.SecureBrowser);
                CurrentScreen = NavigationScreen.BrowserTabView;
            }
            else
            {
                // Before initialization the request is queued, yet the browser module is still
                // selected and shown.
                if (!_isInitialized)
                {
                    AddToPendingQueue(url, urlSource);
                }

                // Start loading nav page
                _aggregator.GetEvent<SelectedModuleEvent>().Publish(ScreenType.SecureBrowser);
                CurrentScreen = NavigationScreen.BrowserTabView;

                // Start creating a new tab page
                if (_isInitialized)
                {
                    ShowNewTabTip();
                    AddItem(url, urlSource);
                }
            }
        }
    }
}
