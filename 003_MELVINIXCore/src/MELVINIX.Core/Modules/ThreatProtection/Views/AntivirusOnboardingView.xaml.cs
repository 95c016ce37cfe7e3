/*
 * WPF user control code-behind that only loads its markup at construction.
 */
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    public partial class AntivirusOnboardingView : UserControl
    {
        public AntivirusOnboardingView()
        {
            InitializeComponent();
        }
    }
}
