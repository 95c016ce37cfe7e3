/*
 * Code-behind for the main browser view, whose constructor loads its XAML layout.
 */
using System.Windows.Controls;
using CyviNor.Helpers;

namespace CyviNor.Modules.Browser.Views;

public partial class BrowserView : UserControl
{
    public BrowserView()
    {
        InitializeComponent();
    }
}
