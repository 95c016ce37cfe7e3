/*
 * Code-behind that only loads this control's XAML-defined layout.
 */
using System.Windows.Controls;

namespace CyviNor.Modules.Login.Views
{
	public partial class LoginView : UserControl
	{
		public LoginView()
		{
			InitializeComponent();
		}
	}
}
