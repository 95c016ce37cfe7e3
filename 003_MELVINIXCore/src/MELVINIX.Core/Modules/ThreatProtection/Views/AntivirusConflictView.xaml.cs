/*
 * WPF user control whose constructor only loads its markup through InitializeComponent; it holds
 * no state or logic of its own.
 */
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
    /// <summary>
    /// Interaction logic for AntivirusConflictView.xaml
    /// </summary>
    public partial class AntivirusConflictView : UserControl
    {
        public AntivirusConflictView()
        {
            InitializeComponent();
        }
    }
}
