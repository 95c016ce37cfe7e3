/*
 * WPF user control whose code-behind only calls InitializeComponent, so all layout and behavior
 * come from its markup.
 */
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    /// <summary>
    /// Interaction logic for ThreatProtectionActivityView.xaml
    /// </summary>
    public partial class ThreatProtectionActivityView : UserControl
    {
        public ThreatProtectionActivityView()
        {
            InitializeComponent();
        }
    }
}
