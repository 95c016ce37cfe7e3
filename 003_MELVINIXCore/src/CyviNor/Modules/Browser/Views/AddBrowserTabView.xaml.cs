/*
 * Code-behind for the add-browser-tab view; it only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyviNor.Modules.Browser.Views
{
    /// <summary>
    /// Interaction logic for AddBrowserTabView.xaml
    /// </summary>
    public partial class AddBrowserTabView : UserControl
    {
        public AddBrowserTabView()
        {
            InitializeComponent();
        }
    }
}
