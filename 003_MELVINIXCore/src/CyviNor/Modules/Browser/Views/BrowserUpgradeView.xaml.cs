/*
 * Code-behind for the upgrade view, which loads its XAML layout when constructed.
 */
using System.Windows.Controls;

namespace CyviNor.Modules.Browser.Views;

public partial class BrowserUpgradeView : UserControl
{
    public BrowserUpgradeView()
    {
        InitializeComponent();
    }
}
