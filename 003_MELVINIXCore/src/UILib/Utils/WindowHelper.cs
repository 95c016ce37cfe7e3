using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using UILib.Utils.Interop;
using UILib.Utils.Interop.Enums;
using Graphics = System.Drawing.Graphics;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;

namespace UILib.Utils
{
    /// <summary>
    /// Shows, places and watches the application's main window.
    /// </summary>
    public static class WindowHelper
    {
        /// <summary>
        /// Shows and activates the main window; restores it from minimized, or puts it in the given state.
        /// </summary>
        public static void ShowWindow(WindowState? state = null)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                Window window = Application.Current?.MainWindow;
                if (window == null)
                {
                    return;
                }

                window.Show();
                if (state.HasValue)
                {
                    window.WindowState = state.Value;
                }
                else if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                window.Activate();
            });
        }

        /// <summary>
        /// Shows the main window and brings it in front of the other windows.
        /// </summary>
        public static void BringToForeground()
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                Window window = Application.Current?.MainWindow;
                if (window == null)
                {
                    return;
                }

                ShowWindow();
                window.Topmost = true;
                window.Topmost = false;
                window.Focus();
            });
        }

        /// <summary>
        /// Calls back with the new value each time the property of the main window changes.
        /// </summary>
        public static void RegisterPropertyChange<T>(DependencyProperty property, Action<T> callback)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                Application application = Application.Current;
                if (application == null)
                {
                    return;
                }

                if (application.MainWindow != null)
                {
                    AddValueChanged(application.MainWindow, property, callback);
                    return;
                }

                // No main window yet: hook it up when the application first becomes active.
                EventHandler onActivated = null;
                onActivated = (sender, e) =>
                {
                    if (application.MainWindow == null)
                    {
                        return;
                    }

                    application.Activated -= onActivated;
                    AddValueChanged(application.MainWindow, property, callback);
                };
                application.Activated += onActivated;
            });
        }

        /// <summary>
        /// True when the rectangle (in screen coordinates) overlaps the working area of a screen.
        /// </summary>
        public static bool IsRectangleOnScreen(Rectangle rectangle)
        {
            return Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(rectangle));
        }

        /// <summary>
        /// Centers the window on the working area of the screen it is on.
        /// </summary>
        public static void CenterWindowOnCurrentScreen(Window window)
        {
            if (window == null)
            {
                return;
            }

            UIHelper.RunOnDisplayThread(() =>
            {
                Rect workingArea = ScreenHelper.GetScreenFrom(window).WorkingArea;
                Matrix transform = GetTransform(window);
                double scaleX = transform.M11 > 0 ? transform.M11 : 1;
                double scaleY = transform.M22 > 0 ? transform.M22 : 1;
                double width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
                double height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;

                window.Left = (workingArea.X / scaleX) + (((workingArea.Width / scaleX) - width) / 2);
                window.Top = (workingArea.Y / scaleY) + (((workingArea.Height / scaleY) - height) / 2);
            });
        }

        /// <summary>
        /// The transform from the visual's units to device pixels (the DPI scale); identity while it is not shown.
        /// </summary>
        public static Matrix GetTransform(Visual visual)
        {
            if (visual == null)
            {
                return Matrix.Identity;
            }

            return PresentationSource.FromVisual(visual)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        }

        /// <summary>
        /// The window handle of the main window; IntPtr.Zero if there is none.
        /// </summary>
        public static IntPtr GetMainWindowHandle()
        {
            return UIHelper.RunOnDisplayThread(() =>
            {
                Window window = Application.Current?.MainWindow;
                return window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
            });
        }

        /// <summary>
        /// Makes the (borderless) window maximize to the working area of its screen, leaving the task bar visible.
        /// Call once the window has a handle (SourceInitialized).
        /// </summary>
        public static void AdjustSizeOnMaximizedWindowState(Window window)
        {
            if (window == null)
            {
                return;
            }

            HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook(MaximizedSizeHook);
        }

        /// <summary>
        /// The mouse cursor's position on the desktop, in device pixels.
        /// </summary>
        public static Point GetCursorPosition()
        {
            return NativeMethods.GetCursorPos(out NativeMethods.POINT point) ? new Point(point.X, point.Y) : new Point();
        }

        /// <summary>
        /// The point, given in device pixels, in the units WPF places windows with (device-independent pixels).
        /// </summary>
        public static Point GetDeviceCoordinates(Point point)
        {
            return UIHelper.RunOnDisplayThread(() =>
            {
                Window window = Application.Current?.MainWindow;
                CompositionTarget target = window == null ? null : PresentationSource.FromVisual(window)?.CompositionTarget;
                if (target != null)
                {
                    return target.TransformFromDevice.Transform(point);
                }

                using Graphics graphics = Graphics.FromHwnd(IntPtr.Zero);
                return new Point(point.X * 96 / graphics.DpiX, point.Y * 96 / graphics.DpiY);
            });
        }

        /// <summary>
        /// Where the Windows task bar is (bottom when it cannot be told).
        /// </summary>
        public static TaskBarInfo GetTaskBarInfo()
        {
            NativeMethods.APPBARDATA data = new NativeMethods.APPBARDATA { cbSize = Marshal.SizeOf<NativeMethods.APPBARDATA>() };
            bool found = NativeMethods.SHAppBarMessage((int)ABMsg.ABMGETTASKBARPOS, ref data) != IntPtr.Zero;
            ABEdge edge = found ? (ABEdge)data.uEdge : ABEdge.ABEBOTTOM;
            return new TaskBarInfo
            {
                Alignment = edge switch
                {
                    ABEdge.ABELEFT => TaskBarAlignment.Left,
                    ABEdge.ABETOP => TaskBarAlignment.Top,
                    ABEdge.ABERIGHT => TaskBarAlignment.Right,
                    _ => TaskBarAlignment.Bottom
                }
            };
        }

        // WM_GETMINMAXINFO: the maximized size and position are the working area of the window's monitor.
        private static IntPtr MaximizedSizeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != NativeMethods.WM_GETMINMAXINFO)
            {
                return IntPtr.Zero;
            }

            IntPtr monitor = NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST);
            NativeMethods.MONITORINFO info = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
            if (monitor == IntPtr.Zero || !NativeMethods.GetMonitorInfo(monitor, ref info))
            {
                return IntPtr.Zero;
            }

            NativeMethods.MINMAXINFO minMaxInfo = Marshal.PtrToStructure<NativeMethods.MINMAXINFO>(lParam);
            minMaxInfo.ptMaxPosition.X = info.rcWork.Left - info.rcMonitor.Left;
            minMaxInfo.ptMaxPosition.Y = info.rcWork.Top - info.rcMonitor.Top;
            minMaxInfo.ptMaxSize.X = info.rcWork.Right - info.rcWork.Left;
            minMaxInfo.ptMaxSize.Y = info.rcWork.Bottom - info.rcWork.Top;
            Marshal.StructureToPtr(minMaxInfo, lParam, false);
            return IntPtr.Zero;
        }

        private static void AddValueChanged<T>(Window window, DependencyProperty property, Action<T> callback)
        {
            DependencyPropertyDescriptor descriptor = DependencyPropertyDescriptor.FromProperty(property, window.GetType());
            descriptor?.AddValueChanged(window, (sender, e) => callback((T)window.GetValue(property)));
        }
    }
}
