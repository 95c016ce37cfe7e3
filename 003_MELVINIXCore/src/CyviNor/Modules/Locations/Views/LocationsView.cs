/*
 * Code-behind for the locations grid. It passes mouse-wheel scrolling up to the grid's visual
 * parent, and connects to a row's server on double-click or Enter through the view model's
 * ConnectionService. When a grid loads, it applies a default ascending sort on the third column
 * and makes UI Automation report rows and cells as on-screen.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MELVINIX.Core.Model;
using MELVINIX.Core.Views;
using CyviNor.Controls;
using CyviNor.Model;
using CyviNor.Modules.Locations.ViewModels;
using UILib.Utils;
using VpnSDK.Interfaces;

namespace CyviNor.Modules.Locations.Views
{
    /// <summary>
    /// Interaction logic for LocationsView.xaml
    /// </summary>
    public partial class LocationsView : DynamicPresenterControl
    {
        #region Private Fields
        /// <summary>
        /// Read once after InitializeComponent and used only for error logging. It stays null if no
        /// DataContext exists yet, and the connect handlers read DataContext afresh instead.
        /// </summary>
        private LocationsViewModel _locationsViewModel;
        #endregion

        #region Construction and Destruction
        public LocationsView()
        {
            InitializeComponent();
            _locationsViewModel = DataContext as LocationsViewModel;
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Marks the wheel event handled and raises a copy on the grid's visual parent, with the
        /// grid as Source, so the enclosing container scrolls instead of the grid. If that parent
        /// is not a UIElement, the event is left for the grid.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel_ParentHijack(object sender, MouseWheelEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid != null && !e.Handled)
            {
                if ((VisualTreeHelper.GetParent(dataGrid) is not UIElement eventSender)) return;
                e.Handled = true;
                eventSender.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent, Source = sender });
            }
        }

        private void DetailedRowMouseDoubleClickHandler(object sender, MouseButtonEventArgs e)
        {
            // Handled first so no other double-click handler also acts on this click. Only rows
            // holding a VpnServer trigger a connect.
            e.Handled = true;
            //  double click on an empty header will crash the app if invoked.
            if (LocationsList.SelectedItem == null)
                return;
            var row = sender as DataGridRow;
            if (row == null)
                return;

            var item = row.Item;
            if (item is VpnServer vpnServer)
                ((LocationsViewModel)DataContext)?.ConnectionService?.ServerListConnectCommand.Execute(vpnServer.Server);
        }

        private void DataGridMouseDoubleClickHandler(object sender, MouseButtonEventArgs e)
        {
            // Swallows double-clicks elsewhere in the grid, such as on headers.
            e.Handled = true;
        }

        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            var grid = sender as DataGrid;
            if (grid != null)
            {
                SortToDefaultDirection(grid, ListSortDirection.Ascending);
                SetIsOffScreenForLocationList(grid);
            }
        }

        private void SortToDefaultDirection(DataGrid grid, ListSortDirection sortDirection)
        {
            // Index 2 is the default sort column, and grids with two or fewer columns stay
            // unsorted. SortDirection only shows the header arrow, while the SortDescription does
            // the actual sorting.
            if (grid.Columns.Count <= 2) return;
            var sortCol = grid.Columns[2];
            if (sortCol == null) return;
            sortCol.SortDirection = sortDirection;
            grid.Items.SortDescriptions.Add(new SortDescription(sortCol.SortMemberPath, sortDirection));
        }

        private void LocationsList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter &&
                e.OriginalSource is UIElement source)
            {

                // Walks up the visual tree from the focused element to its containing row. Enter
                // outside any row falls through unhandled.
                for (var current = (Visual)source; current != null; current = UIHelper.FindVisualParent<Visual>(current))
                {
                    if (current is not DataGridRow dataGridRow) continue;
                    // Location rows connect to their city and server rows to their server. Any
                    // other item is cast to ILocationComponent directly.
                    ILocationComponent server = dataGridRow.Item switch
                    {
                        VpnLocation location => location.City,
                        VpnServer vpnServer => vpnServer.Server,
                        _ => (ILocationComponent)dataGridRow.Item
                    };
                    e.Handled = true;

                    ((LocationsViewModel)DataContext)?.ConnectionService?.ServerListConnectCommand.Execute(server);
                    // Selects the row after connecting so the highlight follows the keyboard
                    // choice.
                    dataGridRow.IsSelected = true;
                    break;
                }
            }
        }

        private void LocationsList_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is DataGrid grid)
            {
                SetIsOffScreenForLocationList(grid);
            }
        }

        private void SetIsOffScreenForLocationList(DataGrid grid)
        {
            try
            {
                // Each new style is based on the current one, so existing setters are kept. A
                // style in use cannot be changed, so a replacement is assigned instead.
                var dataGridRowStyle = new Style(typeof(DataGridRow), grid.RowStyle);
                dataGridRowStyle.Setters.Add(new Setter(AutomationProperties.IsOffscreenBehaviorProperty, IsOffscreenBehavior.Onscreen));
                grid.RowStyle = dataGridRowStyle;

                foreach (var dataGridColumn in grid.Columns)
                {
                    var dataGridCellStyle = new Style(typeof(DataGridCell), dataGridColumn.CellStyle);
                    dataGridCellStyle.Setters.Add(new Setter(AutomationProperties.IsOffscreenBehaviorProperty, IsOffscreenBehavior.Onscreen));
                    dataGridColumn.CellStyle = dataGridCellStyle;
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the grid keeps whatever styles it already had.
                _locationsViewModel?.LogError(ex, "Error while setting SetIsOffscreen property for location DataGridRow / DataGridCell");
            }

        }
        #endregion
    }
}
