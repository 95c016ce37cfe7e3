using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MELVINIX.Core.Views;
using CyviNor.Model;
using CyviNor.Modules.Info.ViewModels;

namespace CyviNor.Modules.Info.Views
{
    /// <summary>
    /// Interaction logic for UpdateView.xaml
    /// </summary>
    public partial class UpdateView : UserControl
    {
        public UpdateView()
        {
            InitializeComponent();

            // Hooked on Loaded rather than in the constructor, so a reloaded view subscribes
            // again.
            Loaded += (_, __) =>
            {
                Keyboard.AddLostKeyboardFocusHandler(this, LostFocusChangedHandler);
            };
        }

        /// <summary>
        /// If the focus is lost from this view, restore it to its initial state
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LostFocusChangedHandler(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Lost-focus events bubble up from children, so act only once focus has left the whole
            // view.
            if (!IsKeyboardFocusWithin && DataContext is UpdateViewModel viewModel)
            {
                // Unhooked after one use; the next Loaded adds it again.
                Keyboard.RemoveLostKeyboardFocusHandler(this, LostFocusChangedHandler);
                viewModel.ShowUpdateInfo = false;
            }
        }
	}
}
