using System.Windows;
using System.Windows.Controls;

using Serilog;

using MELVINIX.Common.Windows;

using MELVINIX.Core.Views.Extensions;

using CyviNor.External;
using CyviNor.Internal.Extensions;
using CyviNor.Kernel;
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
