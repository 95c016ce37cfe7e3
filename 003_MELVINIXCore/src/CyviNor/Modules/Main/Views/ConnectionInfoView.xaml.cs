/*
 * Passes the rendered size of the Graph element to a ConnectionInfoViewModel data context each
 * time the control's render size changes, so the view model has the graph's current drawing area.
 */
using System.Windows;
using System.Windows.Controls;
using CyviNor.Modules.Main.ViewModels;

namespace CyviNor.Modules.Main.Views
{
    /// <summary>
    /// Interaction logic for ConnectionInfoView.xaml
    /// </summary>
    public partial class ConnectionInfoView : UserControl
    {
        public ConnectionInfoView()
        {
            InitializeComponent();
        }
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // Nothing is passed when the data context is missing or is another type.
            if (this.DataContext is ConnectionInfoViewModel viewModel)
            {
                viewModel.GraphHeight = this.Graph.ActualHeight;
                viewModel.GraphWidth = this.Graph.ActualWidth;
            }
        }
    }

}
