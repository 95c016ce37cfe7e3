/*
 * Code-behind that loads the runtime installer view's XAML layout on construction.
 */
using System.Windows.Controls;
using CyviNor.Controls;

namespace CyviNor.Modules.Browser.Views;

public partial class BrowserRuntimeInstallerView : UserControl
{
    public BrowserRuntimeInstallerView()
    {
        InitializeComponent();
    }
}
