/*
 * Code-behind for the legal screen, a DynamicPresenterControl whose visual tree
 * InitializeComponent builds from the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using MELVINIX.Core.Views;
using CyviNor.ViewModels.Services;

namespace CyviNor.Modules.Info.Views
{
    /// <summary>
    /// Interaction logic for LegalView.xaml
    /// </summary>
    public partial class LegalView : DynamicPresenterControl
	{
		public LegalView()
		{
			InitializeComponent();
		}
	}
}
