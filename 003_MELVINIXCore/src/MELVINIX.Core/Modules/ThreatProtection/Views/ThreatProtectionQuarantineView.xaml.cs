/*
 * WPF user control whose code-behind only loads its markup.
 */
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    public partial class ThreatProtectionQuarantineView : UserControl
    {
        public ThreatProtectionQuarantineView()
        {
            InitializeComponent();
        }
    }
}
