/*
 * Makes each browser tab a TabItem that owns its own WebView2 as its content. Setting
 * UserEnvironment starts WebView2 initialization with in-private controller options and a profile
 * name. When initialization completes, the tab applies its settings, subscribes to browser events,
 * registers Script, awaits the handler's initialization callback and then navigates to Url. From
 * then on, browser events are passed to IBrowserEventHandler on the display thread, with
 * DataContext identifying the tab. The tab also implements INavigation so the tab control's
 * buttons can drive it, and Dispose clears browsing data, detaches events and disposes the
 * WebView2.
 */
using Microsoft.Web.WebView2.Core;
using Prism.Commands;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using CyviNor.Common.Interface;
using UILib.Utils;
using Microsoft.Web.WebView2.Wpf;
using System.Threading.Tasks;
using CyviNor.Enums;
using Button = System.Windows.Controls.Button;

namespace CyviNor.Controls
{
    [TemplatePart(Name = CloseButtonName, Type = typeof(ButtonBase))]
    public class BrowserTabItem : TabItem, INavigation, INotifyPropertyChanged, IDisposable
    {
        private const string CloseButtonName = "PART_CloseButton";
        private const string HeaderIconTextPanelName = "PART_HeaderIconText";

        /// <summary>
        /// Closing only asks the handler to remove the tab identified by DataContext; the tab never
        /// removes itself.
        /// </summary>
        private readonly DelegateCommand _closeCommand;
        private readonly IBrowserEventHandler _browserEventHandler;
        private ButtonBase? _closeButton;
        /// <summary>
        /// Created once in the constructor and also set as Content, which is how Dispose reaches
        /// it.
        /// </summary>
        private readonly WebView2? _webLoader;
        /// <summary>
        /// Stays false until the first navigation completes; nothing in this class sets it back to
        /// false.
        /// </summary>
        private bool _canReload;

        /// <summary>
        /// Setting this property is what starts initialization, so ProfileName must already be set
        /// at that moment, because the callback reads it only then.
        /// </summary>
        public static readonly DependencyProperty UserEnvironmentProperty = DependencyProperty.Register(
           nameof(UserEnvironment),
           typeof(CoreWebView2Environment),
           typeof(BrowserTabItem),
           new PropertyMetadata(null, OnUserEnvironmentChanged));

        /// <summary>
        /// Has no change callback; a value set after UserEnvironment has no effect on the profile.
        /// </summary>
        public static readonly DependencyProperty ProfileNameProperty = DependencyProperty.Register(
            nameof(ProfileName),
            typeof(string),
            typeof(BrowserTabItem));


        /// <summary>
        /// Has no change callback: the value is read when initialization completes and on GoHome,
        /// so changing it later does not navigate by itself.
        /// </summary>
        public static readonly DependencyProperty UrlProperty = DependencyProperty.Register(
          nameof(Url),
          typeof(string),
          typeof(BrowserTabItem),
          new PropertyMetadata(null));

        public event PropertyChangedEventHandler? PropertyChanged;

        public BrowserTabItem(IBrowserEventHandler browserEventHandler)
        {
            Guard.Requires.NotNull(browserEventHandler, nameof(browserEventHandler));

            _browserEventHandler = browserEventHandler;

            Content = _webLoader = new WebView2();
            // Subscribed in the constructor so the completion event cannot fire before a handler
            // is attached.
            _webLoader.CoreWebView2InitializationCompleted += OnCoreWebView2InitializationCompleted;

            _closeCommand = new DelegateCommand(() =>
            {
                _browserEventHandler?.HandleRemoveTabEvent(DataContext);
            });
        }

        public CoreWebView2Environment? UserEnvironment
        {
            get => (CoreWebView2Environment?)GetValue(UserEnvironmentProperty);
            set => SetValue(UserEnvironmentProperty, value);
        }

        public string? ProfileName
        {
            get => (string?)GetValue(ProfileNameProperty);
            set => SetValue(ProfileNameProperty, value);
        }

        public string? Url
        {
            get => (string?)GetValue(UrlProperty);
            set => SetValue(UrlProperty, value);
        }

        /// <summary>
        /// A plain CLR property, read once when initialization completes; it is registered as a
        /// document-created script, so it runs on every page loaded afterwards.
        /// </summary>
        public string? Script { get; set; }

        /// <summary>
        /// Reads the live WebView2 state and raises no change notification, so bindings to it do
        /// not refresh by themselves.
        /// </summary>
        public bool CanGoForward
        {
            get => _webLoader?.CanGoForward ?? false;
        }

        public bool CanGoBack
        {
            get => _webLoader?.CanGoBack ?? false;
        }

        /// <summary>
        /// Unlike CanGoBack and CanGoForward, this raises PropertyChanged, so bindings can follow
        /// it.
        /// </summary>
        public bool CanReload
        {
            get => _canReload;
            private set
            {
                _canReload = value;
                NotifyPropertyChanged();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The part is cast to Button, so a close part that is some other ButtonBase stays
            // unwired.
            _closeButton = Template.FindName(CloseButtonName, this) as Button;
            if (_closeButton is not null)
            {
                _closeButton.Command = _closeCommand;
            }

            var headerTextPanel = GetTemplateChild(HeaderIconTextPanelName) as StackPanel;
            if (headerTextPanel is not null)
            {
                // Removing the handler before adding it keeps a reapplied template from attaching
                // it twice to the same panel.
                headerTextPanel.PreviewMouseDown -= OnHeaderIconTextPanelPreviewMouseDown;
                headerTextPanel.PreviewMouseDown += OnHeaderIconTextPanelPreviewMouseDown;
            }
        }

        /// <summary>
        /// Runs as async void from a property callback, so any failure is reported to the handler
        /// instead of being thrown. A blank ProfileName becomes "Tab " plus a new Guid in N format
        /// (32 hex digits, no hyphens), giving each such tab a profile of its own.
        /// </summary>
        private static async void OnUserEnvironmentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as BrowserTabItem;
            if (item is not null && item.UserEnvironment is not null)
            {
                var option = item.UserEnvironment.CreateCoreWebView2ControllerOptions();
                option.IsInPrivateModeEnabled = true;
                if (!string.IsNullOrWhiteSpace(item.ProfileName))
                {
                    option.ProfileName = item.ProfileName;
                }
                else
                {
                    option.ProfileName = $"Tab {Guid.NewGuid():N}";
                }

                try
                {
                    await item._webLoader?.EnsureCoreWebView2Async(item.UserEnvironment, option);
                }
                catch (Exception ex)
                {
                    // DataContext is passed so the handler can tell which tab failed.
                    item?._browserEventHandler.HandleError(item?.DataContext, "Error in EnsureCoreWebView2", ex, ErrorType.Undefined);
                }
            }
        }

        /// <summary>
        /// Clicking the header icon or text focuses the tab through the same deferred path as
        /// selection does.
        /// </summary>
        private void OnHeaderIconTextPanelPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            SetFocus();
        }

        public void GoForward()
        {
            _webLoader?.GoForward();
        }

        public void GoBack()
        {
            _webLoader?.GoBack();
        }

        public void Reload()
        {
            _webLoader?.Reload();
        }

        /// <summary>
        /// Before initialization CoreWebView2 is null and the call does nothing; exceptions from
        /// Navigate are reported to the handler, not rethrown.
        /// </summary>
        public void Navigate(string url)
        {
            try
            {
                _webLoader?.CoreWebView2?.Navigate(url);
            }
            catch (Exception ex)
            {
                _browserEventHandler?.HandleError(this.DataContext, "Error while navigating to an URL", ex, ErrorType.Undefined);
            }
        }

        /// <summary>
        /// Clears cookies and the disk cache of this tab's profile and waits for it, then navigates
        /// to Url whether or not the clearing succeeded. With no initialized browser, clearTask is
        /// null and only the navigation is attempted.
        /// </summary>
        public async void GoHome()
        {
            try
            {
                var clearTask = _webLoader?.CoreWebView2?.Profile?.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.Cookies | CoreWebView2BrowsingDataKinds.DiskCache);
                if (clearTask is not null)
                {
                    await clearTask;
                }
            }
            catch (Exception ex)
            {
                _browserEventHandler.HandleError(DataContext, "Error while clearing cache", ex, ErrorType.Undefined);
            }

            Navigate(Url);
        }

        /// <summary>
        /// The clearing task is started but not awaited, and any exception it throws synchronously
        /// is ignored. Events are detached and the browser disposed only when Content is
        /// IDisposable, which holds while Content is still the WebView2 set in the constructor.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _webLoader?.CoreWebView2?.Profile?.ClearBrowsingDataAsync();
            }
            catch
            {
            }

            if (Content is IDisposable disposable)
            {
                UnsubscribeEvents();

                disposable.Dispose();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the caller's name, so the CanReload setter reports
        /// "CanReload".
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ApplySettings()
        {
            // Settings exist only after initialization, so before that this returns without
            // changing anything.
            if (_webLoader?.CoreWebView2?.Settings is null)
            {
                return;
            }

            _webLoader.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            _webLoader.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _webLoader.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
            _webLoader.CoreWebView2.Settings.IsZoomControlEnabled = false;
            _webLoader.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _webLoader.CoreWebView2.Settings.IsPinchZoomEnabled = false;
            _webLoader.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _webLoader.CoreWebView2.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal;
        }

        /// <summary>
        /// The order matters here: the script is registered and the handler's initialization
        /// callback awaited before the first navigation, so both are in place when the first page
        /// loads. An unsuccessful initialization is reported as WebView2InitializationFailed and
        /// stops the sequence; any other exception is reported as Undefined.
        /// </summary>
        private async void OnCoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                if (!e.IsSuccess || _webLoader?.CoreWebView2 is null)
                {
                    _browserEventHandler.HandleError(DataContext, "Error while initializing webview2", e.InitializationException, ErrorType.WebView2InitializationFailed);
                    return;
                }

                ApplySettings();

                SubscribeEvents();

                if (!String.IsNullOrEmpty(Script))
                {
                    await _webLoader.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(Script);
                }

                await _browserEventHandler?.HandleInitializationCompletedAsyncEvent(DataContext);

                if (!string.IsNullOrWhiteSpace(Url))
                {
                    _webLoader.CoreWebView2.Navigate(Url);
                }
            }
            catch (Exception ex)
            {
                _browserEventHandler?.HandleError(DataContext, "Error while initializing webview2", ex, ErrorType.Undefined);
            }
        }

        /// <summary>
        /// Marking the request handled stops WebView2 from opening its own window; the handler
        /// receives only the requested Uri.
        /// </summary>
        private void HandleNewWindowRequestedEvent(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                _browserEventHandler?.HandleNewWindowRequestedEvent(args.Uri);
                args.Handled = true;
            });
        }

        private void HandleNavigationStartingEvent(object? sender, CoreWebView2NavigationStartingEventArgs args)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                _browserEventHandler?.HandleNavigationStartingEvent(DataContext);
            });
        }

        /// <summary>
        /// CanReload turns true only after the handler's completion work has been awaited, whether
        /// or not the navigation succeeded.
        /// </summary>
        private void HandleNavigationCompletedEvent(object? sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            UIHelper.RunOnDisplayThread(async () =>
            {
                await _browserEventHandler?.HandleNavigationCompletedEvent(this, DataContext, args.IsSuccess);
                CanReload = true;
            });
        }

        /// <summary>
        /// The tab itself is passed along with the current Source and the IsNewDocument flag.
        /// </summary>
        private void HandleSourceChangedEvent(object? sender, CoreWebView2SourceChangedEventArgs args)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                _browserEventHandler?.HandleSourceChangedEvent(DataContext, _webLoader?.Source, args.IsNewDocument, this);
            });
        }

        private void HandleTitleChangedEvent(object? sender, object args)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                _browserEventHandler?.HandleTitleChangedEvent(DataContext, _webLoader?.Source, _webLoader?.CoreWebView2?.DocumentTitle);
            });
        }

        /// <summary>
        /// The raw failure arguments are forwarded unchanged to the handler.
        /// </summary>
        private void HandleProcessFailedEvent(object? sender, CoreWebView2ProcessFailedEventArgs args)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                _browserEventHandler?.HandleProcessFailedEvent(DataContext, args);
            });
        }

        /// <summary>
        /// Needs an initialized CoreWebView2, because three of the events live on it.
        /// UnsubscribeEvents runs first so repeated calls never attach a handler twice; it also
        /// detaches OnCoreWebView2InitializationCompleted, so later initialization-completed events
        /// are not handled here.
        /// </summary>
        private void SubscribeEvents()
        {
            try
            {
                if (_webLoader?.CoreWebView2 is null)
                {
                    return;
                }

                UnsubscribeEvents();

                _webLoader.NavigationStarting += HandleNavigationStartingEvent;
                _webLoader.NavigationCompleted += HandleNavigationCompletedEvent;
                _webLoader.SourceChanged += HandleSourceChangedEvent;
                _webLoader.CoreWebView2.DocumentTitleChanged += HandleTitleChangedEvent;
                _webLoader.CoreWebView2.NewWindowRequested += HandleNewWindowRequestedEvent;
                _webLoader.CoreWebView2.ProcessFailed += HandleProcessFailedEvent;
            }
            catch (Exception ex)
            {
                _browserEventHandler?.HandleError(this.DataContext, ex.Message, ex, ErrorType.Undefined);
            }
        }

        /// <summary>
        /// The WebView2-level events are removed even when CoreWebView2 is null, while the core
        /// events are removed only if it exists. All exceptions are swallowed so disposal can go
        /// on.
        /// </summary>
        private void UnsubscribeEvents()
        {
            try
            {
                if (_webLoader is null)
                {
                    return;
                }

                _webLoader.CoreWebView2InitializationCompleted -= OnCoreWebView2InitializationCompleted;
                _webLoader.NavigationStarting -= HandleNavigationStartingEvent;
                _webLoader.NavigationCompleted -= HandleNavigationCompletedEvent;
                _webLoader.SourceChanged -= HandleSourceChangedEvent;

                if (_webLoader.CoreWebView2 is null)
                {
                    return;
                }

                _webLoader.CoreWebView2.DocumentTitleChanged -= HandleTitleChangedEvent;
                _webLoader.CoreWebView2.NewWindowRequested -= HandleNewWindowRequestedEvent;
                _webLoader.CoreWebView2.ProcessFailed -= HandleProcessFailedEvent;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Focus is queued through BeginInvoke at Send priority instead of being called directly,
        /// so it runs after the current input or selection processing has finished.
        /// </summary>
        public void SetFocus()
        {
            this.Dispatcher.BeginInvoke(() => { this.Focus(); }, DispatcherPriority.Send);
        }

        /// <summary>
        /// Failures are reported to the handler and not rethrown, so callers awaiting this method
        /// never see an exception from the script.
        /// </summary>
        public async Task ExecuteScriptAsync(string script)
        {
            try
            {
                await _webLoader?.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                _browserEventHandler.HandleError(DataContext, "Failed to execute script.", ex, ErrorType.Undefined);
            }
        }
    }
}
