/*
 * Shows a small window beside the mouse cursor and hides it again, driven by a ShellViewModel. The
 * constructor binds the view model, hands the narrator text block to its NarratorService and
 * subscribes to PropertyChanged. When IsFastConnectViewHidden turns false, the window is placed
 * next to the cursor according to the taskbar edge, then shown and focused. It is hidden when the
 * flag turns true or when the window loses activation. Once loaded, WS_EX_TOOLWINDOW is added to
 * its extended style, which keeps it out of the taskbar and the Alt+Tab list.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using CyviNor.Common.Utils;
using CyviNor.ViewModels;
using UILib.Utils;
using UILib.Utils.Interop;
using UILib.Utils.Interop.Enums;

namespace CyviNor.Views
{
    /// <summary>
    /// Interaction logic for FastConnectView.xaml
    /// </summary>
    public partial class FastConnectView : Window
    {
        #region Variables

        private ShellViewModel? _shellViewModel;

        #endregion

        #region Constructor

        public FastConnectView(ShellViewModel dataContext)
        {
            // DataContext is set before InitializeComponent so the XAML bindings find the view
            // model as soon as they are created.
            DataContext = dataContext;

            InitializeComponent();

            _shellViewModel = dataContext;

            // TextBlockNarratorMessage is only assigned by InitializeComponent, so this call must
            // come after it.
            _shellViewModel.NarratorService.InitNarrator(this, TextBlockNarratorMessage);

            _shellViewModel.PropertyChanged += TaskBarMenuViewModel_PropertyChanged;
        }

        #endregion

        #region Event Handler

        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            return new CustomWindowAutomationPeer(this, "");
        }

        private void TaskBarMenuViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_shellViewModel.IsFastConnectViewHidden))
            {
                if (_shellViewModel.IsFastConnectViewHidden)
                {
                    Hide();
                }
                else
                {
                    // Example: with the taskbar at the bottom, the cursor at (1900, 1050) and a
                    // 300 by 400 window, Left is 1600 and Top is 650, so the window's bottom-right
                    // corner sits on the cursor. A top taskbar hangs the window below the cursor
                    // and a left one puts it to the right. Any other alignment keeps the previous
                    // position.
                    Point cursorPosition = WindowHelper.GetDeviceCoordinates(WindowHelper.GetCursorPosition());

                    var tbInfo = WindowHelper.GetTaskBarInfo();

                    if (tbInfo.Alignment is TaskBarAlignment.Bottom || tbInfo.Alignment is TaskBarAlignment.Right)
                    {
                        Left = cursorPosition.X - Width;
                        Top = cursorPosition.Y - Height;
                    }
                    else if (tbInfo.Alignment is TaskBarAlignment.Top)
                    {
                        Left = cursorPosition.X - Width;
                        Top = cursorPosition.Y;
                    }
                    else if (tbInfo.Alignment is TaskBarAlignment.Left)
                    {
                        Left = cursorPosition.X;
                        Top = cursorPosition.Y - Height;
                    }

                    // Activation matters because Window_Deactivated hides the window as soon as it
                    // loses activation.
                    Show();
                    Activate();
                    Focus();
                }
            }
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // The narrator text is cleared on both deactivation and activation, so an old message
            // is not left in place the next time the window is shown.
            TextBlockNarratorMessage.Text = string.Empty;
            Hide();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ChangeExWindowStyle();
        }

        private void ChangeExWindowStyle()
        {
            WindowInteropHelper wndHelper = new(this);

            // The current extended style is read first so the new flag is OR-ed in without
            // dropping flags that are already set.
            int exStyle = (int)NativeMethods.GetWindowLong(wndHelper.Handle, (int)GetWindowLongFields.GWL_EXSTYLE);

            exStyle |= WindowStylesEx.WS_EX_TOOLWINDOW;

            // SetLastError(0) ties the later GetLastWin32Error result to this call. A zero return
            // only counts as failure when the error code is also nonzero, because zero can also be
            // a legitimate previous style value.
            NativeMethods.SetLastError(0);
            //Extended window styles are exposed as a 64-bit value on 64-bit versions of Windows, so we could not call SetWindowLong directly on a 64-bit platform.
            IntPtr newStyle = new IntPtr(exStyle);
            IntPtr styleSetError;
            int lastError;

            //SetWindowLongPtr is not available on 32-bit versions of Windows. The correct behavior is to call the SetWindowLong function instead.
            if (IntPtr.Size == 4)
            {
                int error = NativeMethods.IntSetWindowLong(wndHelper.Handle, (int)GetWindowLongFields.GWL_EXSTYLE, (int)newStyle.ToInt64());
                lastError = Marshal.GetLastWin32Error();
                styleSetError = new IntPtr(error);
            }
            else
            {
                styleSetError = NativeMethods.IntSetWindowLongPtr(wndHelper.Handle, (int)GetWindowLongFields.GWL_EXSTYLE, newStyle);
                lastError = Marshal.GetLastWin32Error();
            }
            if ((styleSetError == IntPtr.Zero) && (lastError != 0))//Check Err Code
            {
                Debug.Print("Card List scroll horizontal not working properly because it erred while trying NativeMethods.IntSetWindowLong...");
            }
        }

        #endregion

        #region Private Function

        private void Window_Activated(object sender, EventArgs e)
        {
            TextBlockNarratorMessage.Text = string.Empty;
        }

        #endregion
    }
}
