/*
 * Code-behind for the help screen, a DynamicPresenterControl whose visual tree InitializeComponent
 * builds from the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using MELVINIX.Core.Views;
using CyviNor.ViewModels.Services;

namespace CyviNor.Modules.Info.Views
{
    /// <summary>
    /// Interaction logic for HelpView.xaml
    /// </summary>
    public partial class HelpView : DynamicPresenterControl
	{
		public HelpView()
		{
			InitializeComponent();
		}

	}
}
