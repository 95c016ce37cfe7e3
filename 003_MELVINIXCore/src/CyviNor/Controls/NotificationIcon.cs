/*
 * A WPF element that drives one tray icon, held in a static WinForms NotifyIcon. The first
 * non-design-time instance creates the icon and every instance shares it. Static Show* calls add
 * notifications to a static queue, and a one-slot semaphore lets only one balloon be on screen at
 * a time. TryShowNext takes the slot, dequeues an item, arms a watchdog and calls ShowImmediate,
 * which shows the balloon and starts a timeout. A balloon click, a balloon close, the timeout or
 * the watchdog then goes through SafeRelease, which frees the slot once under a lock, and a new
 * TryShowNext is dispatched. Tray mouse clicks become routed events, and the tooltip and icon
 * properties are passed on to the shared icon.
 */
using CyviNor.Extensions;
using MELVINIX.Core.Dtos;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Application = System.Windows.Application;
using WinFormsApp = System.Windows.Forms.Application;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using NativeWindow = System.Windows.Forms.NativeWindow;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;
using UILib.Utils;
using UILib.Utils.Interop;

namespace CyviNor.Controls
{
    public class NotificationIcon : FrameworkElement, IDisposable
    {
        /// <summary>
        /// The change callback writes the CLR ToolTipText property, which stores the value in
        /// _tooltipText and pushes it to the tray; the CLR getter reads that field, not the
        /// dependency property.
        /// </summary>
        public static readonly DependencyProperty ToolTipTextProperty =
            DependencyProperty.Register(nameof(ToolTipText),
                typeof(string),
                typeof(NotificationIcon),
                new PropertyMetadata(string.Empty, (o, args) => { ((NotificationIcon)o).ToolTipText = (string)args.NewValue; }));

        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register(nameof(IconSource),
                typeof(ImageSource),
                typeof(NotificationIcon),
                new FrameworkPropertyMetadata(null, IconSourcePropertyChanged));

        /// <summary>
        /// Direct routing means only handlers attached to this element through MouseRightClick
        /// receive it.
        /// </summary>
        private static readonly RoutedEvent MouseRightClickEvent =
            EventManager.RegisterRoutedEvent("MouseRightClick", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(NotificationIcon));

        private static readonly RoutedEvent MouseLeftClickEvent =
            EventManager.RegisterRoutedEvent("MouseLeftClick", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(NotificationIcon));

        /// <summary>
        /// SetNotifyIconText keeps the tray text at this length or less, ellipsis included.
        /// </summary>
        private const int MaxNotifyIconToolTipCharactersAllowed = 127;
        private const char EllipsisCharacter = '…';
        /// <summary>
        /// Passed to ShowBalloonTip only; advancing the queue is driven by NotificationTimeoutMs
        /// and the balloon events, not by this value.
        /// </summary>
        private const int BalloonTimeout = 1000;
        private const int NotificationTimeoutMs = 10000;
        /// <summary>
        /// Longer than NotificationTimeoutMs, so it only forces a release when neither the timeout
        /// nor a balloon event has finished the notification.
        /// </summary>
        private const int WatchdogTimeoutMs = 20000;
        /// <summary>
        /// The Shell_NotifyIcon NIM_MODIFY message, used by ClearWindowsNotification to update the
        /// existing tray entry.
        /// </summary>
        private const uint NimModify = 0x00000001;
        private static NotifyIcon _winFormsNotifyIcon;

        /// <summary>
        /// In design mode no tray icon is created or shown.
        /// </summary>
        public NotificationIcon()
        {
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            if (_winFormsNotifyIcon is null)
            {
                _winFormsNotifyIcon = new NotifyIcon();

                // The click handler is bound to the instance that created the icon, so tray clicks
                // raise routed events only on that instance.
                _winFormsNotifyIcon.MouseClick += OnMouseClick;
                _winFormsNotifyIcon.BalloonTipClicked += OnBalloonTipClicked;
                _winFormsNotifyIcon.BalloonTipClosed += OnBalloonTipClosed;

                // The icon starts as the one associated with the application's own executable
                // file.
                _winFormsNotifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(VpnSDK.Common.Helpers.PathHelper.GetApplicationFilePath());

                // Disposing on application exit removes the icon from the tray even if Dispose is
                // never called.
                Application.Current.Exit += (obj, args) => _winFormsNotifyIcon?.Dispose();
            }

            // Runs for every instance, so creating any instance makes the shared icon visible
            // again after Hide.
            _winFormsNotifyIcon.Visible = true;
        }

        public string ToolTipText
        {
            get => _tooltipText;
            // A null or empty value is stored but not pushed, so the tray keeps its previous text.
            set
            {
                _tooltipText = value;
                SetNotifyIconText(value);
            }
        }

        public ImageSource IconSource
        {
            get => (ImageSource)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
        }

        public System.Drawing.Icon Icon
        {
            get => _icon;
            // Writes the shared icon, so setting it on any instance changes the tray for all of
            // them.
            set
            {
                _icon = value;
                _winFormsNotifyIcon?.Icon = value;
            }
        }

        // Message queue to keep messages in order
        private static readonly ConcurrentQueue<QueuedNotification> _queue = new();
        /// <summary>
        /// The notification taken from the queue and being shown; SafeRelease sets it back to null.
        /// </summary>
        private static QueuedNotification _current;
        private static readonly SemaphoreSlim _showingSemaphore = new(1, 1);
        /// <summary>
        /// True while a notification is active; SafeRelease acts only when it is set, so of the
        /// click, close, timeout and watchdog paths only the first one advances the queue.
        /// </summary>
        private static bool _hasSemaphore;
        /// <summary>
        /// True only when TryShowNext actually acquired the semaphore, so Release is called once
        /// per successful Wait.
        /// </summary>
        private static bool _holdsSemaphore;
        private static System.Windows.Threading.DispatcherTimer _notificationTimer;
        private static Timer _watchdogTimer;
        private static Action _activeCallback;
        /// <summary>
        /// Guards _hasSemaphore, _holdsSemaphore, _activeCallback and _current, which the
        /// thread-pool watchdog and the UI thread both change.
        /// </summary>
        private static readonly object _semaphoreLock = new();

        // User events

        public event RoutedEventHandler MouseRightClick
        {
            add => AddHandler(MouseRightClickEvent, value);
            remove => RemoveHandler(MouseRightClickEvent, value);
        }

        public event RoutedEventHandler MouseLeftClick
        {
            add => AddHandler(MouseLeftClickEvent, value);
            remove => RemoveHandler(MouseLeftClickEvent, value);
        }


        // ------------ PUBLIC ENTRY POINTS ------------

        public static void ShowWarning(string title, string message)
            => Enqueue(title, message, ToolTipIcon.Warning, null);

        /// <summary>
        /// The action runs only if the user clicks the balloon; a close, timeout or watchdog
        /// release drops it.
        /// </summary>
        public static void ShowError(string title, string message, Action action = null) => Enqueue(title, message, ToolTipIcon.Error, action);

        public static void ShowMessageNoIcon(string title, string message)
            => Enqueue(title, message, ToolTipIcon.None, null);

        public static void SetIcon(System.Drawing.Icon icon)
            => _winFormsNotifyIcon?.Icon = icon;

        public static void Show() => _winFormsNotifyIcon?.Visible = true;
        public static void Hide() => _winFormsNotifyIcon?.Visible = false;

        public static void ShowInfo(string title, string message, Action action = null) => Enqueue(title, message, ToolTipIcon.Info, action);

        // ------------ QUEUE + SERIALIZATION ------------

        private static void Enqueue(string title, string message, ToolTipIcon icon, Action callback)
        {
            // If a balloon is already showing, TryShowNext returns at once and the item waits
            // until the current one finishes and dispatches another TryShowNext.
            _queue.Enqueue(new QueuedNotification(title, message, icon, callback));
            TryShowNext();
        }

        private static void TryShowNext()
        {
            // Wait(0) does not block; it fails at once if the single slot is taken.
            if (!_showingSemaphore.Wait(0))
                return; // Another notification is currently displayed

            try
            {
                lock (_semaphoreLock)
                {
                    _hasSemaphore = true;
                    _holdsSemaphore = true;
                }
                // An empty queue releases the slot straight away, so the next Enqueue can take it.
                if (!_queue.TryDequeue(out _current))
                {
                    SafeRelease();
                    return; // Nothing left
                }

                // The watchdog is armed before showing, so the slot is still released if
                // ShowImmediate never completes.
                ArmWatchdog();
                ShowImmediate(_current.Title, _current.Message, _current.Icon, _current.Callback);
            }
            catch
            {
                SafeRelease();
                Application.Current?.Dispatcher.BeginInvoke((Action)TryShowNext);
            }
        }

        /// <summary>
        /// Clears any leftover tray notification, shows the balloon tip and starts a timeout
        /// after which the next queued notification is shown.
        /// </summary>
        public static void ShowImmediate(string title, string message, ToolTipIcon iconType = ToolTipIcon.Info, Action action = null)
        {
            // Because this method is public, a direct call bypasses the queue and semaphore; it
            // still sets _hasSemaphore, so the next finish event releases state normally.
            UIHelper.RunOnDisplayThread(() =>
            {
                // Capture the WPF dispatcher BEFORE doing work — we need it in the catch
                // and it must never depend on Application.Current being alive at that moment.
                var dispatcher = Application.Current?.Dispatcher;
                // Without a dispatcher the timeout timer cannot be created, so the slot is freed
                // at once to keep the queue from stalling.
                if (dispatcher is null)
                {
                    Serilog.Log.Warning("ShowImmediate skipped — Dispatcher is null; releasing slot.");
                    SafeRelease();
                    return;
                }

                try
                {
                    // _holdsSemaphore is left as TryShowNext set it, so a direct call marks the
                    // balloon active without making SafeRelease release a semaphore it never took.
                    lock (_semaphoreLock)
                    {
                        _hasSemaphore = true;
                        _activeCallback = action;
                    }

                    // Clears any leftover balloon before the new one is shown.
                    ClearWindowsNotification();

                    _winFormsNotifyIcon?.ShowBalloonTip(BalloonTimeout, title, message, iconType);

                    // Stopping first leaves at most one pending timeout; this DispatcherTimer
                    // constructor starts the new timer immediately.
                    StopTimer();
                    _notificationTimer = new System.Windows.Threading.DispatcherTimer(
                        TimeSpan.FromMilliseconds(NotificationTimeoutMs),
                        System.Windows.Threading.DispatcherPriority.Normal,
                        OnNotificationTimeout,
                        dispatcher);
                }
                catch
                {
                    SafeRelease();
                    dispatcher.BeginInvoke((Action)TryShowNext);
                }
            });
        }

        // IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _isDisposed;
        private string _tooltipText;
        private System.Drawing.Icon _icon;

        // NotifyIcon requires explicit removal from the taskbar.
        protected virtual void Dispose(bool disposing)
        {
            // The flag is per instance, but the icon is shared, so the first disposed instance
            // removes the tray icon for all of them; a later instance's Dispose meets a null icon
            // and the catch absorbs it.
            if (_isDisposed)
                return;

            if (disposing)
            {
                try
                {
                    _winFormsNotifyIcon.BalloonTipClicked -= OnBalloonTipClicked;
                    _winFormsNotifyIcon.BalloonTipClosed -= OnBalloonTipClosed;
                    _winFormsNotifyIcon.Visible = false;
                    // Disposes the Icon object as well, including one assigned through Icon or
                    // SetIcon.
                    _winFormsNotifyIcon.Icon.Dispose();
                    _winFormsNotifyIcon.Dispose();
                    // Setting the field to null lets a later constructor create a new tray icon.
                    _winFormsNotifyIcon = null;
                }
                catch { /* Ignore errors */ }
            }

            _isDisposed = true;
        }

        // ------------ EVENT HANDLERS & LIFECYCLE ------------

        private static void IconSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var notificationIcon = (NotificationIcon)d;
            notificationIcon.OnIconSourcePropertyChanged(e);
        }

        /// <summary>
        /// Closing the balloon finishes the notification without running its callback.
        /// </summary>
        private static void OnBalloonTipClosed(object sender, EventArgs e)
        {
            StopTimer();
            FinishAndContinue(invokeCallback: false);
        }

        /// <summary>
        /// What happens with a balloon click?
        /// In practice, you may get both Clicked and Closed.
        /// See OnBalloonTipClicked and OnBalloonTipClosed.
        /// Our SafeRelease() uses a flag to ensure one-time continue.
        /// </summary>
        private static void OnBalloonTipClicked(object sender, EventArgs e)
        {
            // Only this path passes invokeCallback true; if a close or timeout finished the
            // notification first, SafeRelease returns false and the callback is not run.
            StopTimer();
            FinishAndContinue(true);
        }

        /// <summary>
        /// Ends a notification that received no click or close within NotificationTimeoutMs.
        /// </summary>
        private static void OnNotificationTimeout(object sender, EventArgs e)
        {
            StopTimer();
            FinishAndContinue(invokeCallback: false);
        }

        private static void StopTimer()
        {
            _notificationTimer?.Stop();
            _notificationTimer = null;
        }

        // ------------ WATCHDOG ------------

        private static void ArmWatchdog()
        {
            StopWatchdog();
            // A one-shot System.Threading.Timer, with period Infinite, that fires on a thread-pool
            // thread; that is why the release goes through the lock and the follow-up work is sent
            // to the display thread.
            _watchdogTimer = new Timer(_ => OnWatchdogTimeout(), null, WatchdogTimeoutMs, Timeout.Infinite);
        }

        private static void StopWatchdog()
        {
            _watchdogTimer?.Dispose();
            _watchdogTimer = null;
        }

        private static void OnWatchdogTimeout()
        {
            if (!SafeRelease(out _))
                return; // nothing held → don't clear OS notification or advance queue

            Serilog.Log.Warning("Notification watchdog fired after {Timeout}ms; forcing slot release.", WatchdogTimeoutMs);
            UIHelper.RunOnDisplayThread(() =>
            {
                ClearWindowsNotification();
                // Try next message in queue
                TryShowNext();
            });
        }

        /// <summary>
        /// The common ending for click, close and timeout. The callback is taken out inside
        /// SafeRelease so it runs at most once. Its exceptions are swallowed so a failing callback
        /// cannot stop the queue.
        /// </summary>
        private static void FinishAndContinue(bool invokeCallback = false)
        {
            if (!SafeRelease(out var callback))
                return; // already finished — nothing to do

            if (invokeCallback)
            {
                try { callback?.Invoke(); }
                catch { }
            }

            // Remove leftovers from Windows notification tray, if desired.
            ClearWindowsNotification();

            // Try next message in queue
            Application.Current?.Dispatcher.BeginInvoke((Action)TryShowNext);
        }

        private static void SafeRelease()
            => SafeRelease(out _);

        /// <summary>
        /// Atomically releases the visibility semaphore and captures the active callback.
        /// Returns false if the balloon is not currently held — caller should skip further work.
        /// </summary>
        private static bool SafeRelease(out Action callback)
        {
            // Decided under the lock but acted on outside it, so the semaphore Release and
            // watchdog disposal do not run while the lock is held.
            bool needsRelease;
            lock (_semaphoreLock)
            {
                if (!_hasSemaphore)
                {
                    callback = null;
                    return false;
                }
                _hasSemaphore = false;
                needsRelease = _holdsSemaphore;
                _holdsSemaphore = false;
                callback = _activeCallback;
                _activeCallback = null;
                _current = null;
            }

            // Every successful release disarms the watchdog, so it cannot later end a notification
            // that started after this one.
            StopWatchdog();
            try { if (needsRelease) _showingSemaphore.Release(); }
            catch { } // guard against double-release exception
            return true;
        }

        // Optional tray cleanup
        private static void ClearWindowsNotification()
        {
            try
            {
                var winFormsNotifyIconType = typeof(NotifyIcon);
                var windowField = winFormsNotifyIconType.GetField("window", BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? winFormsNotifyIconType.GetField("_window", BindingFlags.NonPublic | BindingFlags.Instance);

                var window = windowField?.GetValue(_winFormsNotifyIcon) as NativeWindow;

                // Returns quietly when the field is missing, the window is null or its handle is
                // not yet created.
                if (window?.Handle is null || window.Handle == IntPtr.Zero)
                {
                    return;
                }

                var idField = winFormsNotifyIconType.GetField("id", BindingFlags.NonPublic | BindingFlags.Instance)
                             ?? winFormsNotifyIconType.GetField("_id", BindingFlags.NonPublic | BindingFlags.Instance);

                // Value may be int or uint depending on your WinForms/well-known build.
                // We always need an int for the struct's uID.
                var idRaw = idField?.GetValue(_winFormsNotifyIcon);
                // An int id is used as is, and a uint is cast when it fits, so uint 5 gives 5; any
                // other value, including a missing field or a uint above int.MaxValue, falls back
                // to 0.
                var id = idRaw switch
                {
                    int i => i,
                    uint u when u <= int.MaxValue => (int)u,
                    _ => 0
                };

                var data = new NativeMethods.NOTIFYICONDATA
                {
                    cbSize = Marshal.SizeOf<NativeMethods.NOTIFYICONDATA>(),
                    hWnd = window.Handle,
                    uID = id,
                    uFlags = NativeMethods.NIF_INFO,
                    szInfo = string.Empty,
                    szInfoTitle = string.Empty
                };

                NativeMethods.Shell_NotifyIconW(NimModify, ref data);
            }
            catch (Exception exception)
            {
                Serilog.Log.Warning("Clear windows notification failed. {error}", exception.Message);
                // Ignore tray clear failures
            }
        }


        /// <summary>
        /// Only left and right buttons are mapped; middle and extra buttons raise nothing.
        /// </summary>
        private void OnMouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                RaiseEvent(new RoutedEventArgs(MouseRightClickEvent));
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                RaiseEvent(new RoutedEventArgs(MouseLeftClickEvent));
            }
        }

        /// <summary>
        /// Skipped in design mode; otherwise the new ImageSource is converted with ToIcon and set
        /// through Icon, which updates the shared tray icon.
        /// </summary>
        private void OnIconSourcePropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            var iconSource = (ImageSource)e.NewValue;

            if (!UIHelper.IsInDesignMode(this))
            {
                Icon = iconSource.ToIcon();
            }
        }

        private void SetNotifyIconText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // Example: 200 characters become the first 126 plus '…', exactly 127; text of 127
            // characters or less is used unchanged.
            _winFormsNotifyIcon?.Text = text.Length <= MaxNotifyIconToolTipCharactersAllowed
                      ? text
                      : text.Substring(0, MaxNotifyIconToolTipCharactersAllowed - 1) + EllipsisCharacter;
        }
    }
}
