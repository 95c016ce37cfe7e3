/*
 * User control code-behind that only loads its compiled XAML through InitializeComponent in the
 * constructor and adds no further behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyviNor.Modules.Settings.Views
{
    /// <summary>
    /// Interaction logic for ConnectionSettingsView.xaml
    /// </summary>
    public partial class ConnectionSettingsView : UserControl
    {
        #region Construction

        public ConnectionSettingsView() => InitializeComponent();

        #endregion
    }

}
