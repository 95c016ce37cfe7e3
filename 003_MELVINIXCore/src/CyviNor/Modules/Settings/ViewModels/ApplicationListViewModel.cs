/*
 * Shows the split-tunneling applications held by the app cache as a collection view sorted by
 * name, and removes entries through a command. Removal first sends web apps, and executables that
 * host them, through a dedicated dialog. Other apps may need confirmation first, depending on a
 * saved setting. Every path ends in the cache's RemoveAsync. The view refreshes when the cache
 * raises LoadCompleted, and an aggregated event pushes an application into SelectedApplication.
 */
using MELVINIX.Common.Bindings;
using MELVINIX.Services.Dialogs.Dtos;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Model;
using CyviNor.Services;
using CyviNor.Utils;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using UILib.Utils;

namespace CyviNor.Modules.Settings.ViewModels
{
    public class ApplicationListViewModel : BindableProperty
    {
        /// <summary>
        /// Property path that the view sorts on in ApplySorting.
        /// </summary>
        private const string DisplayName = nameof(DisplayName);
        /// <summary>
        /// Key under which the confirmation dialog returns whether the user chose to stop being
        /// asked.
        /// </summary>
        private const string IsIgnoredOutParameter = "IsIgnored";
        private const string RemoveWebApplicationView = nameof(RemoveWebApplicationView);

        private readonly IDialogService _dialogService;
        private readonly CollectionViewSource _apps;
        private readonly AppCacheManager _appCacheManager;
        private readonly AppSettingsManager _settingsManager;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly IEventAggregator _eventAggregator;

        public ApplicationListViewModel(AppCacheManager appCacheManager,
            AppSettingsManager settingsManager,
            IDialogService dialogService,
            Microsoft.Extensions.Logging.ILoggerProvider loggerProvider,
            IEventAggregator eventAggregator)
        {
            _appCacheManager = appCacheManager;
            _settingsManager = settingsManager;
            _dialogService = dialogService;
            _eventAggregator = eventAggregator;
            _logger = loggerProvider.CreateLogger(nameof(ApplicationListViewModel));

            // Failures during removal are caught and logged inside RemoveApplicationAsync, so the
            // command itself raises nothing.
            RemoveItemCommand = new DelegateCommand<ApplicationDetails>(
                async app =>
                {
                    await RemoveApplicationAsync(app);
                });

            _apps = appCacheManager.CreateViewSource();
            // Re-reads the view whenever the cache finishes loading, so the list reflects the
            // reloaded data.
            appCacheManager.LoadCompleted += _apps.View.Refresh;

            _eventAggregator.GetEvent<SplitTunnelingUnavailableAppsDetectedEvent>().Subscribe(application =>
            {
                // Clearing first means an event that carries the already selected application
                // still produces two value changes, not an unchanged value.
                SelectedApplication = null;
                SelectedApplication = application;
            });

            ApplySorting();
        }

        public ICollectionView ApplicationView => _apps.View;

        public ApplicationDetails SelectedApplication
        {
            get => Get<ApplicationDetails?>(nameof(SelectedApplication), null!);
            set => Set(value);
        }

        public DelegateCommand<ApplicationDetails> RemoveItemCommand { get; }

        private async Task RemoveApplicationAsync(ApplicationDetails application)
        {
            try
            {
                // Handle Web Apps
                var isHandled = await HandleWebAppAsync(application);
                // A true result means the web-app path owned the removal, even if its dialog was
                // cancelled.
                if (isHandled)
                {
                    return;
                }

                // Without this flag the app is removed immediately, with no dialog.
                if (_settingsManager.Settings.SplitTunneling.AlwaysAskBeforeRemoveFilter)
                {
                    ICollection<DialogAction> actions = new List<DialogAction>
                    {
                        DialogActionHelper.CreateButton(MELVINIX.Assets.Strings.Cancel, ButtonResult.Cancel,UILib.Utils.ResourceHelper.CancelButton),
                        DialogActionHelper.CreateButton(MELVINIX.Assets.Strings.Remove, ButtonResult.Yes, UILib.Utils.ResourceHelper.SecondaryButton, isDefault: true)
                    };

                    _dialogService.ShowDialog(MELVINIX.Assets.Strings.RemoveApplication, string.Format(MELVINIX.Assets.Strings.RemoveItemInfoMessage, application.DisplayText), true, actions, async result =>
                    {
                        if (result.Result == ButtonResult.Yes)
                        {
                            var isIgnored = result.Parameters.GetValue<bool>(IsIgnoredOutParameter);
                            // Ticking the ignore option turns the flag off, so later removals skip
                            // this dialog.
                            _settingsManager.Settings.SplitTunneling.AlwaysAskBeforeRemoveFilter = !isIgnored;
                            _settingsManager.Save(false);

                            await _appCacheManager.RemoveAsync([application]);
                        }
                    });

                    // Removal happens in the dialog callback, and only on Yes.
                    return;
                }

                await _appCacheManager.RemoveAsync([application]);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while removing application from split tunneling.");
            }
        }

        private async Task<bool> HandleWebAppAsync(ApplicationDetails app)
        {
            var result = false;

            var webApps = _appCacheManager.GetApplications(AppType.WindowsWebApp);
            // Because && binds tighter than ||, this is true for any WindowsWebApp, or for an app
            // at a web-app host path when at least one web app is cached. For example, a Win32 app
            // at a host path with zero cached web apps falls through to normal removal.
            if (app.Type == AppType.WindowsWebApp || SplitTunnelingApplication.IsWindowsWebAppExePath(app.Location) && webApps.Length != 0)
            {
                var appToRemoveList = new List<ApplicationDetails>();
                var dialogParam = (IDialogParameters)null!;

                // With a single web app, or when the selected app is the host executable, that app
                // is queued and passed to the dialog. Otherwise dialogParam stays null.
                if (webApps.Length == 1 || (app.Type == AppType.Win32 && SplitTunnelingApplication.IsWindowsWebAppExePath(app.Location)))
                {
                    appToRemoveList.Add(app);
                    dialogParam = new DialogParameters
                    {
                        { "Apps", app }
                    };
                }

                IDialogResult? dialogResult = null;
                // Prism's ShowDialog is modal, so the callback has set dialogResult before the
                // next line reads it.
                _dialogService.ShowDialog(RemoveWebApplicationView, dialogParam, a => dialogResult = a);

                if (dialogResult!.Result == ButtonResult.OK)
                {
                    var removedApps = dialogResult.Parameters.GetValue<ApplicationDetails[]>("Apps");
                    if (removedApps.Length != 0)
                    {
                        // Apps the dialog returns are added to any app already queued above.
                        appToRemoveList.AddRange(removedApps);
                    }

                    await _appCacheManager.RemoveAsync(appToRemoveList.ToArray());
                }

                // Returned regardless of the dialog outcome, so cancelling still skips the normal
                // removal path.
                result = true;
            }

            return result;
        }

        private void ApplySorting()
        {
            var view = _apps.View;
            // Applied once, in the constructor. Later refreshes keep this ascending name order.
            view.SortDescriptions.Add(new SortDescription(DisplayName, ListSortDirection.Ascending));
        }
    }
}
