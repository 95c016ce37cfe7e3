/*
 * WPF user control whose constructor only loads the markup; the code-behind adds no fields,
 * handlers or properties.
 */
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    /// <summary>
    /// Interaction logic for ThreatProtectionAllowedListView.xaml
    /// </summary>
    public partial class ThreatProtectionAllowedListView : UserControl
    {
        public ThreatProtectionAllowedListView()
        {
            InitializeComponent();
        }
    }
}
