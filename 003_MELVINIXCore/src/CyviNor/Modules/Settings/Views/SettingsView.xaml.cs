/*
 * User control whose constructor only calls InitializeComponent to load its compiled XAML layout;
 * the class adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

using CyviNor.ViewModels;

using Serilog;

namespace CyviNor.Modules.Settings.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        #region Construction

        public SettingsView() => InitializeComponent();

        #endregion
    }
}
