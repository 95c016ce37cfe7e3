using System.Windows;
using System.Windows.Controls;
using CyviNor.ViewModels.Services;

namespace CyviNor.Modules.Info.Views
{
    /// <summary>
    /// Interaction logic for InfoView.xaml
    /// </summary>
    public partial class InfoView : UserControl
	{
		public InfoView()
		{
			// Builds the XAML tree before any named element is used.
			InitializeComponent();
		}
	}
}
