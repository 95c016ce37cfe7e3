/*
 * WPF user control code-behind that does nothing beyond loading its markup.
 */
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    public partial class ThreatProtectionAgentUpdateErrorView : UserControl
    {
        public ThreatProtectionAgentUpdateErrorView()
        {
            InitializeComponent();
        }
    }
}
