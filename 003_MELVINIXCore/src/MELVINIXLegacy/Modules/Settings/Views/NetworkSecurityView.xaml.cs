using System.Windows;
using System.Windows.Controls;

using CyviNor.External;
using CyviNor.Models.MELVINIXResources.Other;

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
