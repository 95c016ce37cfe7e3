/*
 * Main window code-behind that adjusts its size limits to how the window sits on screen and sends
 * window commands to the ShellViewModel. On each size change it checks which working-area edges
 * the window touches, then relaxes or restores MinWidth, MinHeight and Height. Once the native
 * handle exists, it installs two message hooks: one maps system commands to view model commands,
 * the other shows the window when WMSHOWME arrives.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using CyviNor.ViewModels;
using UILib.Utils.Interop;
using MELVINIX.Core.Common.Interface;
using CyviNor.Common.Helpers;
using UILib.Utils;

namespace CyviNor.Views;

/// <summary>
/// Interaction logic for ShellView.xaml
/// </summary>
public partial class ShellView : Window, IWindowSizeConstraints
{
    #region Properties

    private const double DefaultMinHeight = 600;
    private const double DefaultMinWidth = 850;

    double IWindowSizeConstraints.MinWidth { get; set; }
    double IWindowSizeConstraints.MinHeight { get; set; }

    #endregion

    public ShellView()
    {
        InitializeComponent();
    }

    #region Event Handler

    private void ShellView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Size newSize = e.NewSize;

        // An edge within 2 units of the working-area border counts as touching it, so small
        // rounding differences after the transform do not break the test.
        const int borderWidth = 2;

        var screen = ScreenHelper.GetScreenFrom(this);

        double top = Top;
        double left = Left;
        double bottom = Top + newSize.Height;
        double right = Left + newSize.Width;

        var mat = WindowHelper.GetTransform(this);

        // The window's corners are mapped through the matrix from WindowHelper.GetTransform before
        // being compared with screen.WorkingArea.
        Point boundsTopLeft = mat.Transform(new Point(left, top));
        Point boundsBottomRight = mat.Transform(new Point(right, bottom));

        bool isTop    = boundsTopLeft.Y     <= screen.WorkingArea.Top + borderWidth;
        bool isLeft   = boundsTopLeft.X     <= screen.WorkingArea.Left + borderWidth;
        bool isBottom = boundsBottomRight.Y >= screen.WorkingArea.Bottom - borderWidth;
        bool isRight  = boundsBottomRight.X  >= screen.WorkingArea.Right - borderWidth;

        // Example: with a 1920 by 1040 working area, a window at (0, 0) sized 960 by 1040 touches
        // the top, bottom and left edges, so MinWidth drops to 0. A window touching the top, left
        // and right edges instead has its Height pinned to the working-area height.
        if ( (isTop & isBottom & isLeft) || (isTop && isBottom && isRight) )
        {
            MinWidth = 0;
        }
        else if ((isTop && isLeft && isRight))
        {
            MaxHeight = screen.WorkingArea.Height;
            Height = MaxHeight;
        }
        else
        {
            // Otherwise the limits come from the DataContext when it implements
            // IWindowSizeConstraints, or else default to 850 by 600. The window's own
            // implementation of that interface is not used here.
            if (DataContext is IWindowSizeConstraints constraints)
            {
                MinHeight = constraints.MinHeight;
                MinWidth = constraints.MinWidth;
            }
            else
            {
                MinHeight = DefaultMinHeight;
                MinWidth = DefaultMinWidth;
            }
        }
    }

    private void ShellView_SourceInitialized(object sender, EventArgs e)
    {
        // SourceInitialized is the first point at which the window handle exists, and
        // HwndSource.FromHwnd and both hooks need it.
        WindowHelper.AdjustSizeOnMaximizedWindowState(Application.Current.MainWindow);

        HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        source?.AddHook(ShowMeHook);
        source?.AddHook(SystemCommandHook);

        if (SnapLayoutHelper.IsSupported)
        {
            SnapLayoutHelper snapLayoutHelper = new();
            snapLayoutHelper.Register(this);
        }
    }

    // The tray icon: a left click shows or hides the window, a right click opens the tray menu (FastConnectView).
    private void NotificationIcon_MouseLeftClick(object sender, RoutedEventArgs e) => (DataContext as ShellViewModel)?.ToggleWindowStateCommand.Execute();

    private void NotificationIcon_MouseRightClick(object sender, RoutedEventArgs e) => (DataContext as ShellViewModel)?.ShowFastConnectViewCommand.Execute();

    #endregion

    // The title bar's close, minimise and maximise (and Alt+F4) go through the view model: closing follows the close setting.
    private IntPtr SystemCommandHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_SYSCOMMAND = 0x0112, SC_MINIMIZE = 0xF020, SC_MAXIMIZE = 0xF030, SC_CLOSE = 0xF060, SC_RESTORE = 0xF120;
        if (msg == WM_SYSCOMMAND && DataContext is ShellViewModel shellViewModel)
        {
            // The low four bits of wParam are used internally by Windows, so they are masked off
            // before matching. A restore request while maximised also goes to
            // MaximizeWindowCommand.
            var command = (wParam.ToInt32() & 0xFFF0) switch
            {
                SC_CLOSE => shellViewModel.CloseWindowCommand,
                SC_MINIMIZE => shellViewModel.MinimizeWindowCommand,
                SC_MAXIMIZE => shellViewModel.MaximizeWindowCommand,
                SC_RESTORE when WindowState == WindowState.Maximized => shellViewModel.MaximizeWindowCommand,
                _ => null
            };
            command?.Execute();
            // handled is true only when a command ran, so other system commands keep their default
            // handling.
            handled = command is not null;
        }

        return IntPtr.Zero;
    }

    // A second start of the program posts WMSHOWME before it exits: show this window.
    private IntPtr ShowMeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WMSHOWME && DataContext is ShellViewModel shellViewModel)
        {
            shellViewModel.ShowWindowCommand.Execute();
            handled = true;
        }

        return IntPtr.Zero;
    }
}
