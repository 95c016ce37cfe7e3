/*
 * Code-behind whose constructor only calls InitializeComponent to load the compiled XAML; no base
 * type is named here and no logic is added.
 */
using System.Windows;
using System.Windows.Controls;

using CyviNor.ViewModels;

using VpnSDK;

namespace CyviNor.Modules.Settings.Views
{
    /// <summary>
    /// Interaction logic for ProtocolSettingsView.xaml
    /// </summary>
    public partial class ProtocolSettingsView
    {
        #region Construction

        public ProtocolSettingsView() => InitializeComponent();

        #endregion
    }
}
