using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CyviNor.Controls;
using CyviNor.Enums;
using CyviNor.Modules.Home.ViewModels;

namespace CyviNor.Modules.Home.Views
{
    /// <summary>
    /// Interaction logic for HomeView.xaml
    /// </summary>
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            MapControl.TileImageLoader.Cache = null;

            InitializeComponent();
        } 

        private void Map_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Map.Cursor = Cursors.SizeAll;
        }

        private void Map_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Map.Cursor = Cursors.Arrow;
        }

        private void OnMapLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is HomeViewModel vm)
            {
                vm.MapLoaded(Map);
            }
        }

        private void OnMapVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The map turns visible before it is loaded: hand it over first, as the view model centres it when visible.
            if (DataContext is HomeViewModel vm)
            {
                vm.MapLoaded(Map);
                vm.IsMapVisible = Map.IsVisible;
                vm.MapViewVisibilityChangedCommand.Execute();
            }
        }

        private void OnExpanderLoaded(object sender, RoutedEventArgs e)
        {
            (DataContext as HomeViewModel)?.GridExpanderLoadedCommand.Execute();
        }

        // The splitter leaves the connection panel open: its width is the thumb's position, saved by the view model.
        private void OnExpanderDragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (DataContext is HomeViewModel vm)
            {
                vm.GridExpanderCurrentDelta = new GridExpanderDelta { Direction = GridExpanderDirection.Right, Position = MainGridContent.ColumnDefinitions[0].ActualWidth };
                vm.GridExpanderDirectionChangedCommand.Execute();
            }
        }
    }

}
