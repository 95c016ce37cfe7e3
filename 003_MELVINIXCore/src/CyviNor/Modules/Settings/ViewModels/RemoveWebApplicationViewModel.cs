/*
 * Backs the dialog that confirms removing web applications. OnDialogOpened builds the sorted list
 * to show, optionally with one app preselected through the "Apps" parameter. RemoveCommand then
 * closes with OK and returns the chosen apps as an array under the same key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviNor.Enums;
using CyviNor.Model;
using CyviNor.Services;
using CyviNor.ViewModels;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace CyviNor.Modules.Settings.ViewModels;
internal class RemoveWebApplicationViewModel : WebApplicationViewModel
{
    private readonly AppCacheManager _appCacheManager;
    private readonly List<ApplicationDetails> _appsToRemove;

    public RemoveWebApplicationViewModel(AppCacheManager appCacheManager)
    {
        _appCacheManager = appCacheManager;
        _appsToRemove = [];
    }

    public DelegateCommand RemoveCommand
    {
        get => new(() =>
        {
            if (Apps is not null)
            {
                // The result lists the preselected app first, followed by every displayed entry.
                _appsToRemove.AddRange(Apps);
            }

            var dialogParams = new DialogParameters
            {
                { "Apps", _appsToRemove.ToArray() }
            };

            RaiseRequestClose(new DialogResult(ButtonResult.OK, dialogParams));
        });
    }

    public override string Title
    {
        get => MELVINIX.Assets.Strings.RemoveApplication;
    }

    public override void OnDialogOpened(IDialogParameters parameters)
    {
        // The base class's OnDialogClosed clears this again, so the shell stays busy for the
        // dialog's whole lifetime.
        ShellViewModel.SetShellBusyState(true);

        ApplicationDetails? appToRemove = null;

        if (parameters?.ContainsKey("Apps") == true)
        {
            // On input, "Apps" holds a single ApplicationDetails, not an array; that app is queued
            // for removal and named in the message.
            appToRemove = parameters.GetValue<ApplicationDetails>("Apps");
            ConfirmationMessage = string.Format(MELVINIX.Assets.Strings.RemoveWebAppConfirmation, appToRemove.DisplayText);
            _appsToRemove.Add(appToRemove);
        }
        else
        {
            ConfirmationMessage = MELVINIX.Assets.Strings.RemoveOneOrMoreWebAppConfirmation;
        }

        var apps = _appCacheManager
            .GetApplications(AppType.WindowsWebApp, appToRemove).ToList();

        var webAppHost = _appCacheManager.GetDetails(SplitTunnelingApplication.WindowsWebAppExePath);
        // The web app host executable joins the list unless it is already queued for removal.
        if (webAppHost is not null && !_appsToRemove.Contains(webAppHost))
        {
            apps.Add(webAppHost);
        }

        apps.Sort((app1, app2) => string.Compare(app1.DisplayText, app2.DisplayText,
            StringComparison.InvariantCultureIgnoreCase));

        Apps = apps.ToArray();

        // IsAppListEmpty is computed from Apps and has no setter, so its change must be raised
        // here explicitly.
        RaisePropertyChanged(nameof(IsAppListEmpty));
    }
}
