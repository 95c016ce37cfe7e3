using System.Windows.Controls;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
	/// <summary>
	/// Interaction logic for ThreatProtectionView.xaml
	/// </summary>
	public partial class ThreatProtectionView : UserControl
	{
		public ThreatProtectionView()
		{
			// Loads this view's XAML; elements named there are not available until this call
			// returns.
			this.InitializeComponent();
		}
	}
}
