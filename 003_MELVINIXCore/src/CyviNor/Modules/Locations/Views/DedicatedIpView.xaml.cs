/*
 * Turns Enter key presses and double-clicks inside the dedicated IP grid into a connect request:
 * each handler walks up the visual tree from the element that raised the event and, on reaching a
 * DataGridRow, marks the event handled and runs ConnectCommand on the DedicatedIpViewModel set as
 * DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyviNor.Modules.Locations.ViewModels;
using UILib.Utils;

namespace CyviNor.Modules.Locations.Views
{
    public partial class DedicatedIpView : UserControl
    {
        public DedicatedIpView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Connect to row when enter is pressed
        /// </summary>
        /// <param name="sender">DataGrid instance</param>
        /// <param name="e">Keyboard event arguments</param>
        private void DedicatedIpList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || e.OriginalSource is not UIElement clickedElement)
                return;

            // Starts at the source element and climbs parent by parent until a row is found or the
            // root is passed, so a key press outside any row does nothing.
            for (var elem = clickedElement as Visual; elem != null; elem = UIHelper.FindVisualParent<Visual>(elem))

                if (elem is DataGridRow)
                {
                    // Handling the preview event keeps the grid's own Enter handling from also
                    // running.
                    e.Handled = true;
                    (DataContext as DedicatedIpViewModel)?.ConnectCommand.Execute();
                    break;
                }
        }

        private void DedicatedIpList_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not UIElement clickedElement)
                return;

            // Same upward search as for Enter, so double-clicks on headers or empty space leave
            // the event unhandled.
            for (var elem = clickedElement as Visual; elem != null; elem = UIHelper.FindVisualParent<Visual>(elem))
                if (elem is DataGridRow)
                {
                    e.Handled = true;

                    (DataContext as DedicatedIpViewModel)?.ConnectCommand.Execute();
                    break;
                }
        }
    }
}
