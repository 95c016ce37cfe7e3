/*
 * Dialog code-behind that sets button captions from localized strings and binds commands by path
 * once InitializeComponent has created the named buttons.
 */
using System.Windows.Controls;
using CyviNor.Services.Dialogs;
using MELVINIX.Assets;
using MELVINIX.Core.ViewModels;

namespace MELVINIX.Core.Views
{
    /// <summary>
    /// Interaction logic for RestartConfirmation.xaml
    /// </summary>
    public partial class RestartConfirmation : DialogControl
    {
        public RestartConfirmation()
        {
            InitializeComponent();

            CancelButton.Content = Strings.Cancel;
            CancelButton.IsCancel = true;
            // Paths resolve against the DataContext, so it must expose CancelCommand and
            // RestartCommand; IsCancel and IsDefault map Escape and Enter.
            CancelButton.SetBinding(Button.CommandProperty, nameof(RestartConfirmationViewModel.CancelCommand));
            RestartButton.Content = Strings.RestartNow;
            RestartButton.IsDefault = true;
            RestartButton.SetBinding(Button.CommandProperty, nameof(RestartConfirmationViewModel.RestartCommand));
        }
    }
}
