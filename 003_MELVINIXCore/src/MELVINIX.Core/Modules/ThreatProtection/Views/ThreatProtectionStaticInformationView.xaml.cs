/*
 * WPF user control whose constructor only loads its markup; the code-behind holds no other
 * members.
 */
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    /// <summary>
    /// Interaction logic for ThreatProtectionStaticInformationView.xaml
    /// </summary>
    public partial class ThreatProtectionStaticInformationView : UserControl
    {
        public ThreatProtectionStaticInformationView()
        {
            InitializeComponent();
        }
    }
}
