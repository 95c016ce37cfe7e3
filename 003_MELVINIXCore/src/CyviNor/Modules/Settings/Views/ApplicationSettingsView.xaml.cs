/*
 * Code-behind whose constructor only calls InitializeComponent to load the compiled XAML; no base
 * type is named here, and no logic is added.
 */
using System.Windows;
using System.Windows.Controls;

using Serilog;



using CyviNor.ViewModels;

using VpnSDK;

namespace CyviNor.Modules.Settings.Views
{
    /// <summary>
    /// Interaction logic for ApplicationSettingsView.xaml
    /// </summary>
    public partial class ApplicationSettingsView
    {
        #region Construction

        public ApplicationSettingsView() => InitializeComponent();

        #endregion
    }
}
