/*
 * User control that loads its XAML and opens menus from input: Space expands a menu item's
 * submenu, and a button click shows its context menu below it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace CyviNor.Modules.Settings.Views
{
    /// <summary>
    /// Interaction logic for SplitTunnelingView.xaml
    /// </summary>
    public partial class SplitTunnelingView : UserControl
    {
        #region Construction

        public SplitTunnelingView() => InitializeComponent();

        #endregion

        #region Events handling

        private void MenuAddOptions_PreviewKey_Down(object sender, KeyEventArgs e)
        {
            var menuItem = sender as MenuItem;

            // Only a closed submenu is opened; marking the preview event handled keeps Space from
            // being processed further by the menu item.
            if(menuItem is not null && !menuItem.IsSubmenuOpen && e.Key == Key.Space)
            {
                menuItem.IsSubmenuOpen = true;
                e.Handled = true;
            }
        }

        private void BtnAddOptions_Click(object sender, RoutedEventArgs e)
        {
            // Anchoring to the clicked button with Bottom placement drops the menu under the
            // button rather than at the pointer.
            BtnAddOptions.ContextMenu.PlacementTarget =
            (sender as System.Windows.Controls.Button);
            BtnAddOptions.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            BtnAddOptions.ContextMenu.IsOpen = (true);
        }

        #endregion
    }
}
