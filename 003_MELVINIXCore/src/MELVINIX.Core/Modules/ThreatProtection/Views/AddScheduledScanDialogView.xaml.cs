/*
 * Code-behind of the scheduled scan dialog that moves keyboard focus to the visible step: the hour
 * picker when the schedule step shows, otherwise the quick scan option. It checks once on Loaded
 * and again each time the schedule panel changes visibility.
 */
using CyviNor.Controls;
using CyviNor.Services.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    public partial class AddScheduledScanDialogView : DialogControl
    {
        #region Constructor

        public AddScheduledScanDialogView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            ScheduleStepPanel.IsVisibleChanged += OnScheduleStepVisibleChanged;
        }

        #endregion

        #region Private Methods

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (ScheduleStepPanel.IsVisible)
            {
                HourCombo.Focus();
            }
            else
            {
                QuickScanOption.Focus();
            }
        }

        private void OnScheduleStepVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Acts only on becoming visible; hiding the panel leaves focus where it is.
            if (e.NewValue is bool isVisible && isVisible)
            {
                HourCombo.Focus();
            }
        }

        #endregion
    }
}
