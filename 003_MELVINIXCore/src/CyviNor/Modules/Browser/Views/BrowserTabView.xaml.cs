/*
 * Code-behind for the browser tab view, which loads its XAML markup at construction.
 */
using System.Windows;
using System.Windows.Controls;
using CyviNor.Controls;

namespace CyviNor.Modules.Browser.Views;

public partial class BrowserTabView : UserControl
{
    public BrowserTabView()
    {
        InitializeComponent();
    }
}
