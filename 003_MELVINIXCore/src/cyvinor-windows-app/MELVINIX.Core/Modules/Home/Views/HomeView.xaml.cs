using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyviNor.Controls;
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
    }

}
