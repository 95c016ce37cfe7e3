using CyviNor.ViewModels;
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Threading.Tasks;

namespace MELVINIX.Core.Modules.Updates.ViewModels
{
    /// <summary>
    /// ViewModel for the "Checking for Updates..." progress window shown when users
    /// manually trigger an update check. Displays a modal dialog with Cancel button
    /// while waiting for the check to complete.
    /// </summary>
    internal class CheckingForUpdatesViewModel : IDialogAware
    {
        public event Action<IDialogResult> RequestClose;

        public string Title => "Check for update";

        public DelegateCommand CancelCommand => _cancelCommand ??= new DelegateCommand(() =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        });

        private DelegateCommand _cancelCommand;

        public bool CanCloseDialog() => true;

        /// <summary>
        /// Called when the dialog is closed.
        /// </summary>
        /// <remarks>
        /// Releases the shell busy state as a defensive cleanup.
        /// </remarks>
        public void OnDialogClosed()
        {
            ShellViewModel.SetShellBusyState(false, true); // Safety fallback - defensive cleanup
        }

        /// <summary>
        /// Called when the dialog is opened, displays window, trigger checking for updates by the caller
        /// </summary>
        /// <remarks>
        /// Waits for CheckCompletionSource and closes if task is not cancelled.
        /// </remarks>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            ShellViewModel.SetShellBusyState(true, true);

            if (parameters?.TryGetValue<TaskCompletionSource<bool>>("CheckCompletionSource", out var completionSource) == true)
                // Task will be completed/cancelled by the caller after version check completes
                WaitAndCloseAsync(completionSource.Task);
        }

        private async Task WaitAndCloseAsync(Task<bool> task)
        {
            var isCancelled = false;
            try
            {
                isCancelled = await task;
            }
            catch
            {
                isCancelled = true;
            }
            finally
            {
                if (!isCancelled)
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                }
            }
        }
    }
}
