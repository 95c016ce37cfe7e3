/*
 * WPF user control code-behind that only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    public partial class ThreatProtectionErrorView : UserControl
    {
        public ThreatProtectionErrorView()
        {
            InitializeComponent();
        }
    }
}
