/*
 * Hosts the security tools screen and attaches the injected region manager, so regions declared in
 * its XAML register with it.
 */
using System.Windows.Controls;
using Prism.Regions;

namespace CyviNor.Modules.SecurityTools.Views;

/// <summary>
/// Interaction logic for SecurityToolsView.xaml
/// </summary>
public partial class SecurityToolsView : UserControl
{
    public SecurityToolsView(IRegionManager regionManager)
    {
        InitializeComponent();
        RegionManager.SetRegionManager(this, regionManager);
    }
}
