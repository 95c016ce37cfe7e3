using System;
using System.Windows;
using System.Windows.Interop;
using Screen = System.Windows.Forms.Screen;

namespace UILib.Utils
{
    /// <summary>
    /// A screen (monitor) of the desktop, in device pixels.
    /// </summary>
    public class ScreenHelper
    {
        private readonly Screen _screen;

        private ScreenHelper(Screen screen)
        {
            _screen = screen;
        }

        /// <summary>
        /// The desktop area of the screen less the task bar, in device pixels.
        /// </summary>
        public Rect WorkingArea => new Rect(_screen.WorkingArea.X, _screen.WorkingArea.Y, _screen.WorkingArea.Width, _screen.WorkingArea.Height);

        /// <summary>
        /// The screen that holds the largest part of the window (the primary screen while the window has no handle).
        /// </summary>
        public static ScreenHelper GetScreenFrom(Window window)
        {
            IntPtr handle = window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
            return new ScreenHelper(handle == IntPtr.Zero ? Screen.PrimaryScreen : Screen.FromHandle(handle));
        }
    }
}
