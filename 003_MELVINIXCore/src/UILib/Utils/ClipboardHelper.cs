using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using UILib.Utils.Interop;

namespace UILib.Utils
{
    /// <summary>
    /// Puts text on the clipboard, retrying while another process holds it open.
    /// </summary>
    public static class ClipboardHelper
    {
        private const int Attempts = 5;
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Sets the clipboard text (kept after the application exits). When the clipboard stays locked, throws and names the
        /// process holding it in lockingProcess (null if it cannot be told).
        /// </summary>
        public static void Set(string text, out string lockingProcess)
        {
            lockingProcess = null;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(text ?? string.Empty, true);
                    return;
                }
                catch (COMException) when (attempt < Attempts)
                {
                    Thread.Sleep(RetryDelay);
                }
                catch (COMException)
                {
                    lockingProcess = GetClipboardOwner();
                    throw;
                }
            }
        }

        private static string GetClipboardOwner()
        {
            try
            {
                IntPtr window = NativeMethods.GetOpenClipboardWindow();
                if (window == IntPtr.Zero)
                {
                    return null;
                }

                NativeMethods.GetWindowThreadProcessId(window, out uint processId);
                using Process process = Process.GetProcessById((int)processId);
                return process.ProcessName;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
