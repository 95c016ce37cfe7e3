using System;
using MELVINIX.Assets;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace MELVINIX.Core.ViewModels
{
    /// <summary>
    /// Asks before the downloaded update's installer runs (the app closes for it): restart now, or cancel.
    /// </summary>
    public class RestartConfirmationViewModel : IDialogAware
    {
        public event Action<IDialogResult> RequestClose;

        public string Title => Strings.RestartRequired;

        public DelegateCommand RestartCommand => _restartCommand ??= new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.OK)));

        public DelegateCommand CancelCommand => _cancelCommand ??= new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));

        private DelegateCommand _restartCommand;
        private DelegateCommand _cancelCommand;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
        }
    }
}
