/*
 * Code-behind for the browser no-access view; it only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyviNor.Modules.Browser.Views
{
    /// <summary>
    /// Interaction logic for BrowserNoAccessView.xaml
    /// </summary>
    public partial class BrowserNoAccessView : UserControl
    {
        public BrowserNoAccessView()
        {
            InitializeComponent();
        }
    }
}
