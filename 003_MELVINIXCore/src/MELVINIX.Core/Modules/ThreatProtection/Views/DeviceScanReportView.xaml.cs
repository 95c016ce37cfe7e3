using System.Windows;
using System.Windows.Controls;
using CyviNor.Services.Dialogs;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    /// <summary>
    /// Interaction logic for DeviceScanReportView.xaml
    /// </summary>
    public partial class DeviceScanReportView : DialogControl
    {
        /// <summary>
        /// Held only between Loaded and Unloaded, so the handler comes off the same window.
        /// </summary>
        private Window _hostWindow;
        private const double DefaultScale = 1d;

        public DeviceScanReportView()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _hostWindow = Window.GetWindow(this);
            if (_hostWindow != null)
            {
                // Loaded can fire more than once, so detach first to avoid a double subscription.
                _hostWindow.SizeChanged -= OnHostWindowSizeChanged;
                _hostWindow.SizeChanged += OnHostWindowSizeChanged;
                RecenterHostWindow();
            }

            // Gives keyboard focus to the close button when the dialog opens.
            CloseButton.Focus();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_hostWindow != null)
            {
                _hostWindow.SizeChanged -= OnHostWindowSizeChanged;
                _hostWindow = null;
            }
        }

        private void OnHostWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only height matters, because recentering moves Top alone.
            if (e.HeightChanged) { RecenterHostWindow(); }
        }

        // Center the host window on the owner's working area. When the owner is maximized,
        // using ActualHeight + Top mis-centers because the maximized height includes the
        // area beneath the taskbar. Fall back to the screen's working area in that case,
        // dividing the DPI transform back out.
        private void RecenterHostWindow()
        {
            Window owner = _hostWindow?.Owner;
            if (owner == null) { return; }

            double ownerTop;
            double ownerHeight;
            if (owner.WindowState == System.Windows.WindowState.Maximized)
            {
                ScreenHelper screen = ScreenHelper.GetScreenFrom(owner);
                double scale = WindowHelper.GetTransform(owner).M22;
                // A zero or negative scale would break the division, so use 1.
                if (scale <= 0) { scale = DefaultScale; }
                ownerTop = screen.WorkingArea.Y / scale;
                ownerHeight = screen.WorkingArea.Height / scale;
            }
            else
            {
                ownerTop = owner.Top;
                ownerHeight = owner.ActualHeight;
            }

            // Example: owner top 100, height 800, dialog height 400 gives a top of 300.
            double desiredTop = ownerTop + (ownerHeight - _hostWindow.ActualHeight) / 2d;
            // Skips the write when the dialog is already centered.
            if (_hostWindow.Top != desiredTop) { _hostWindow.Top = desiredTop; }
        }
    }
}
