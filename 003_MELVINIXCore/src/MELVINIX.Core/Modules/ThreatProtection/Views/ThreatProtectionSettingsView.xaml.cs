/*
 * WPF user control that loads its markup and opens a button's context menu when that button is
 * clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    public partial class ThreatProtectionSettingsView : UserControl
    {
        public ThreatProtectionSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Does nothing if the sender is not a Button or the button has no ContextMenu. Setting
        /// PlacementTarget before IsOpen makes the menu open just below the button itself.
        /// </summary>
        private void BtnScanOptions_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button trigger && trigger.ContextMenu != null)
            {
                trigger.ContextMenu.PlacementTarget = trigger;
                trigger.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                trigger.ContextMenu.IsOpen = true;
            }
        }
    }
}
