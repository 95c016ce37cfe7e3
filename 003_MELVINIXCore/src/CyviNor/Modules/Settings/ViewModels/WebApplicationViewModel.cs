/*
 * Shared base for web application dialogs, implementing Prism's IDialogAware. Subclasses fill Apps
 * and ConfirmationMessage in OnDialogOpened and close through RaiseRequestClose. The base supplies
 * Cancel, the default title, and the clearing of the shell busy state on close.
 */
using System;
using MELVINIX.Common.Bindings;
using CyviNor.Model;
using CyviNor.ViewModels;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace CyviNor.Modules.Settings.ViewModels;

internal abstract class WebApplicationViewModel : BindableProperty, IDialogAware
{
    public DelegateCommand CancelCommand
    {
        get => new(() =>
        {
            // Cancel returns no parameters, so the caller receives no app list.
            RaiseRequestClose(new DialogResult(ButtonResult.Cancel));
        });
    }

    public string ConfirmationMessage
    {
        get => Get<string>(nameof(ConfirmationMessage));
        set => Set(value, nameof(ConfirmationMessage));
    }

    public ApplicationDetails[] Apps
    {
        get => Get<ApplicationDetails[]>(nameof(Apps));
        set => Set(value, nameof(Apps));
    }

    public bool IsAppListEmpty
    {
        get => Apps is null || Apps.Length == 0;
    }

    public abstract void OnDialogOpened(IDialogParameters parameters);

    public virtual string Title
    {
        get => MELVINIX.Assets.Strings.WebApp;
    }

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
        ShellViewModel.SetShellBusyState(false);
    }

    public event Action<IDialogResult>? RequestClose;

    protected void RaiseRequestClose(IDialogResult dialogResult)
    {
        // When nothing is subscribed to RequestClose, the call is skipped without error.
        RequestClose?.Invoke(dialogResult);
    }
}
