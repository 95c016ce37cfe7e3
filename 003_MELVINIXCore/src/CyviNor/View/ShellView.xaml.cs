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

        const int borderWidth = 2;

        var screen = ScreenHelper.GetScreenFrom(this);

        double top = Top;
        double left = Left;
        double bottom = Top + newSize.Height;
        double right = Left + Width;

        var mat = WindowHelper.GetTransform(this);

        Point boundsTopLeft = mat.Transform(new Point(left, top));
        Point boundsBottomRight = mat.Transform(new Point(right, bottom));

        bool isTop    = boundsTopLeft.Y     <= screen.WorkingArea.Top + borderWidth;
        bool isLeft   = boundsTopLeft.X     <= screen.WorkingArea.Left + borderWidth;
        bool isBottom = boundsBottomRight.Y >= screen.WorkingArea.Bottom - borderWidth;
        bool isRight  = boundsBottomRight.X  >= screen.WorkingArea.Right - borderWidth;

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
        WindowHelper.AdjustSizeOnMaximizedWindowState(Application.Current.MainWindow);

        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(ShowMeHook);

        if (SnapLayoutHelper.IsSupported)
        {
            SnapLayoutHelper snapLayoutHelper = new();
            snapLayoutHelper.Register(this);
        }
    }

    #endregion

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
