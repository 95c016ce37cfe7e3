using MELVINIX.Core.Views;

namespace MELVINIX.Core.Modules.ThreatProtection.Views
{
	/// <summary>
	/// Interaction logic for ThreatProtectionTabView.xaml
	/// </summary>
	public partial class ThreatProtectionTabView : DynamicPresenterControl
	{
		public ThreatProtectionTabView()
		{
			// Loads this view's XAML; elements named there are not available until this call
			// returns.
			this.InitializeComponent();
		}
	}
}
