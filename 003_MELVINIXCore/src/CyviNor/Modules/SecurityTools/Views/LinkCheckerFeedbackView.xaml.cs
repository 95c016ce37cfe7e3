/*
 * Code-behind for the link checker feedback control: it resets the view model's state machine on
 * load, and scrolls itself into view when its height changes while in the Sent state.
 */
using System.Windows;
using System.Windows.Controls;
using MELVINIX.Core.Enums;
using CyviNor.Modules.SecurityTools.ViewModels;

namespace CyviNor.Modules.SecurityTools.Views
{
    /// <summary>
    /// Interaction logic for LinkCheckerFeedbackView.xaml
    /// </summary>
    public partial class LinkCheckerFeedbackView : UserControl
    {
        public LinkCheckerFeedbackView()
        {
            InitializeComponent();
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as LinkCheckerFeedbackViewModel;
            viewModel?.StateMachine?.Reset(null);
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var viewModel = DataContext as LinkCheckerFeedbackViewModel;
            // Requiring a nonzero previous height skips the first layout pass, and requiring an
            // unchanged width limits the scroll to height-only changes.
            if (viewModel?.StateMachine.Current == LinkCheckerFeedbackStates.Sent && !e.WidthChanged && e.HeightChanged && e.PreviousSize.Height > 0)
            {
                BringIntoView();
            }
        }
    }
}
