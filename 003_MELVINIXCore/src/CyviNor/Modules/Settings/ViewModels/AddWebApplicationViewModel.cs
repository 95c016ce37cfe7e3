/*
 * Runs the confirmation dialog for web apps. On opening it builds a confirmation message, which
 * names one app when one is passed under "Apps". When none is given, it fills Apps with the
 * provider's web apps sorted by name. Add closes with OK and returns Apps under the same "Apps"
 * key.
 */
using MELVINIX.Assets;
using CyviNor.Services;
using CyviNor.ViewModels;
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace CyviNor.Modules.Settings.ViewModels
{
    [ExcludeFromCodeCoverage]
    internal class AddWebApplicationViewModel : WebApplicationViewModel
    {
        private readonly AppListProvider _appListProvider;

        public AddWebApplicationViewModel(AppListProvider appListProvider)
        {
            _appListProvider = appListProvider;
        }

        /// <summary>
        /// The expression body builds a new command on every read of the property.
        /// </summary>
        public DelegateCommand AddCommand =>
            new DelegateCommand(
                () =>
                {
                    // AddApplicationViewModel.ShowAddWebAppDialog reads this array back under the
                    // "Apps" key.
                    var dialogParams = new DialogParameters { { "Apps", Apps } };
                    RaiseRequestClose(new DialogResult(ButtonResult.OK, dialogParams));
                });

        public override string Title => Strings.AddApplications;

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            CyviNor.Model.ApplicationDetails app = null;
            var confirmationMessage = Strings.AddOneOrMoreWebAppConfirmation;
            var apps = _appListProvider.GetApplications(CyviNor.Enums.AppType.WindowsWebApp).ToList();
            if (parameters.ContainsKey("Apps"))
            {
                // If the "Apps" value can be read as ApplicationDetails, the message names that
                // app. Otherwise, as with the WWAHost string sent by the manual pick, the message
                // uses the WWAHost name.
                confirmationMessage = parameters.TryGetValue("Apps", out app)
                    ? string.Format(Strings.AddWebAppConfirmation, app.DisplayText)
                    : string.Format(Strings.AddWebAppConfirmation, Strings.WWAHost);
            }

            // When no single app was read, Apps becomes all of the provider's web apps sorted by
            // DisplayText, ignoring case. When one app was read, Apps is left unchanged here.
            if (app is null)
            {
                apps.Sort((app1, app2) => string.Compare(app1.DisplayText, app2.DisplayText,
                    StringComparison.InvariantCultureIgnoreCase));
                Apps = apps.ToArray();
            }

            RaisePropertyChanged(nameof(IsAppListEmpty));
            ConfirmationMessage = confirmationMessage;
        }
    }
}
