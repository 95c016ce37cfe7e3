/*
 * Code-behind for the session-expired view, whose constructor just loads its XAML.
 */
using System.Windows.Controls;

namespace CyviNor.Modules.Browser.Views;

public partial class BrowserSessionExpiredView : UserControl
{
    public BrowserSessionExpiredView()
    {
        InitializeComponent();
    }
}
