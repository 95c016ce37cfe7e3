/*
 * Code-behind for the upgrade-refresh view, whose construction just loads its XAML markup.
 */
using System.Windows.Controls;

namespace CyviNor.Modules.Browser.Views;

public partial class BrowserUpgradeRefreshView : UserControl
{
    public BrowserUpgradeRefreshView()
    {
        InitializeComponent();
    }
}
