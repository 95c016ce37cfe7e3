/*
 * Code-behind for a WPF user control that only loads its XAML-defined content, with no logic of
 * its own.
 */
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    /// <summary>
    /// Interaction logic for ThreatProtectionThreatsView.xaml
    /// </summary>
    public partial class ThreatProtectionThreatsView : UserControl
    {
        public ThreatProtectionThreatsView()
        {
            // Loads the XAML markup; named elements stay null until this call runs.
            InitializeComponent();
        }
        
    }
}
