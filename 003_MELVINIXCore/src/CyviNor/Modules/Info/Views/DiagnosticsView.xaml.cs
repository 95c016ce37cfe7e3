using System.Windows;
using System.Windows.Controls;

namespace CyviNor.Modules.Info.Views
{
    /// <summary>
    /// Interaction logic for DiagnosticsView.xaml
    /// </summary>
    public partial class DiagnosticsView : UserControl
	{
		public DiagnosticsView()
		{
			// InitializeComponent builds the XAML tree; named elements are null before it.
			InitializeComponent();
		}
	}
}
