using System;
using System.Windows;
using System.Windows.Interop;

namespace CyviNor.Common.Helpers
{
    /// <summary>
    /// Shows Windows 11's snap layouts over a window's own maximize button (an element named "MaximizeButton"):
    /// hit-testing over it answers HTMAXBUTTON, as the system caption button does.
    /// </summary>
    public class SnapLayoutHelper
    {
        private const int WmNcHitTest = 0x0084;
        private const int HtMaxButton = 9;
        private const string MaximizeButtonName = "MaximizeButton";

        private Window _window;

        public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

        public void Register(Window window)
        {
            _window = window;
            HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WmNcHitTest || _window.FindName(MaximizeButtonName) is not FrameworkElement button || !button.IsVisible)
            {
                return IntPtr.Zero;
            }

            Point screenPoint = new Point((short)(lParam.ToInt64() & 0xFFFF), (short)((lParam.ToInt64() >> 16) & 0xFFFF));
            Point point = button.PointFromScreen(screenPoint);
            if (new Rect(button.RenderSize).Contains(point))
            {
                handled = true;
                return new IntPtr(HtMaxButton);
            }

            return IntPtr.Zero;
        }
    }
}
