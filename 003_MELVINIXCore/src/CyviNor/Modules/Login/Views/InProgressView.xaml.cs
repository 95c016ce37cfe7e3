/*
 * Code-behind that only loads this control's XAML layout.
 */
using System.Windows.Controls;

namespace CyviNor.Modules.Login.Views
{
	public partial class InProgressView : UserControl
	{
		public InProgressView()
		{
			InitializeComponent();
		}
	}
}
