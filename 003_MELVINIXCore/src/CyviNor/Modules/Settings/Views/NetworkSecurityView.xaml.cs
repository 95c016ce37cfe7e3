/*
 * User control code-behind that only builds its XAML-defined content in the constructor and adds
 * no state or handlers.
 */
using System.Windows;
using System.Windows.Controls;


namespace CyviNor.Modules.Settings.Views
{
    /// <summary>
    /// Interaction logic for NetworkSecurityView.xaml
    /// </summary>
    public partial class NetworkSecurityView : UserControl
    {
        #region Construction

        public NetworkSecurityView() => InitializeComponent();

        #endregion
    }

}
