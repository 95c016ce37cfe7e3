/*
 * Registers the update services, update handlers, configuration provider and three update dialogs,
 * then wires them together once the module is initialized. On initialization the apps to monitor
 * are loaded into the AppUpdateService, a UI handler is attached, and an update channel is chosen
 * from the build type and the user's opt-in settings. Periodic update checks are not started here:
 * they start when the SDK reports an authenticated user and stop when it reports a user who is not
 * authenticated. A ConfigurationErrorsException while starting the checks shows a dialog that asks
 * the user to restart the application.
 */
namespace CyviNor.Modules.Updates
{
    using System;
    using System.Configuration;
    using MELVINIX.Assets;
    using MELVINIX.Common.Enums;
    using MELVINIX.Core;
    using MELVINIX.Core.Modules.Updates.Handlers;
    using MELVINIX.Core.Modules.Updates.Services;
    using MELVINIX.Core.Modules.Updates.ViewModels;
    using MELVINIX.Core.Modules.Updates.Views;
    using MELVINIX.Core.Services;
    using MELVINIX.Core.Settings;
    using MELVINIX.Updates;
    using MELVINIX.Updates.Models;
    using CyviNor.Services;
    using CyviNor.Utils;
    using CyviNor.ViewModels;
    using MELVINIX.Services.Dialogs.Dtos;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Logging;
    using Prism.Ioc;
    using Prism.Modularity;
    using Prism.Services.Dialogs;
    using UILib.Utils;
    using VpnSDK.Enums;
    using VpnSDK.Interfaces;
    using Microsoft.Extensions.Logging.Abstractions;

    /// <summary>
    /// Represents a module used to support automatic in-app application updates.
    /// </summary>
    public class AppUpdateModule : IModule
    {
        /// <summary>
        /// Defaults to two hours. OnInitialized may replace it from the settings, and the
        /// authentication handler reads it each time the user becomes authenticated, so that
        /// replacement must happen before the handler runs.
        /// </summary>
        private TimeSpan _updateCheckInterval = TimeSpan.FromHours(2);

        /// <inheritdoc/>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton<AppUpdateService>();
            containerRegistry.RegisterSingleton<UpdateCheckNotificationService>();
            containerRegistry.RegisterSingleton<VpnAppUpdateHandler>();
            containerRegistry.RegisterSingleton<ThreatProtectionAppUpdateHandler>();
            containerRegistry.RegisterSingleton<AppUpdateUIHandler>();
            // A factory registration, so consumers of UrlSettings get the Urls section of the
            // current app settings instead of a separately built object.
            containerRegistry.RegisterSingleton<UrlSettings>(container => container.Resolve<IAppSettingsManager>().Settings.Urls);
            containerRegistry.RegisterSingleton<AppUpdateConfigurationProvider>();

            // Each update dialog is registered with an explicit view model.
            containerRegistry.RegisterDialog<CheckingForUpdatesView, CheckingForUpdatesViewModel>();
            containerRegistry.RegisterDialog<UpdatesAvailableView, UpdatesAvailableViewModel>();
            containerRegistry.RegisterDialog<DownloadProgressView, DownloadProgressViewModel>();
        }

        /// <inheritdoc/>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            var loggerProvider = containerProvider.Resolve<ILoggerProvider>();
            var configuration = containerProvider.Resolve<IConfiguration>();
            var logger = loggerProvider.CreateLogger(nameof(AppUpdateModule));
            logger.LogInformation("App update module initialized");
            // The configuration provider supplies the list of apps that the update service
            // watches.
            var appConfigurationProvider = containerProvider.Resolve<AppUpdateConfigurationProvider>();
            var settingsManager = containerProvider.Resolve<AppSettingsManager>();
            var appMonitor = containerProvider.Resolve<AppUpdateService>();

            // Everything below, including the authentication subscription, is skipped if the
            // update service does not resolve.
            if (appMonitor != null)
            {
                var appMonitorInfos = appConfigurationProvider.GetAppMonitorInfos();

                foreach (var appMonitorInfo in appMonitorInfos)
                {
                    // Each entry is added in its own try block, so one bad entry is logged and the
                    // remaining entries are still added.
                    try
                    {
                        appMonitor.Add(appMonitorInfo);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, $"Error while loading apps to monitor");
                    }
                }

                // the dialogs of every monitored app, after the apps' own handlers
                appMonitor.RegisterStateHandler(containerProvider.Resolve<AppUpdateUIHandler>(), HandlerPriority.VeryLow);

                // Only one branch runs, and the internal beta check takes precedence over the
                // alpha channel check.
                if (AppBase.IsInternalBeta())
                {
                    // internal beta build
                    logger.LogInformation("Internal Beta build - checking internal beta option {internalBetaOpt}", settingsManager.Settings.InternalBetaOptIn);
                    // Internal beta builds offer just two channels: InternalBeta when opted in,
                    // otherwise Stable.
                    appMonitor.UpdateChannel = settingsManager.Settings.InternalBetaOptIn ? UpdateChannel.InternalBeta : UpdateChannel.Stable;
                }
                else if (AppBase.IsAlphaChannel())
                {
                    // alpha or beta build
                    logger.LogInformation("Alpha channel build - checking alpha/beta options");
                    // AlphaOptIn wins over BetaOptIn. For example, AlphaOptIn false and BetaOptIn
                    // true gives Beta, and both false gives Stable.
                    appMonitor.UpdateChannel = settingsManager.Settings.AlphaOptIn ? UpdateChannel.Alpha : settingsManager.Settings.BetaOptIn ? UpdateChannel.Beta : UpdateChannel.Stable;
                }
                else
                {
                    // main or develop build
                    logger.LogInformation("Production build - checking beta option {betaOpt}", settingsManager.Settings.BetaOptIn);
                    appMonitor.UpdateChannel = settingsManager.Settings.BetaOptIn ? UpdateChannel.Beta : UpdateChannel.Stable;
                }

                var sdk = containerProvider.Resolve<ISDKInternal>();

                if (configuration is not null)
                {
                    // The interval comes from the settings in seconds. It is only considered when
                    // an IConfiguration resolved.
                    var secondsCount = settingsManager.Settings.UpdateSettings.UpdateCheckInterval;

                    // Only values above 1 override the default. For example, 30 gives a 30-second
                    // interval, while 0 or 1 keep the two-hour default.
                    if (secondsCount > 1)
                    {
                        _updateCheckInterval = TimeSpan.FromSeconds(secondsCount);
                        logger.LogWarning("[TEST MODE] Periodic update check interval overridden to {Seconds} seconds.", secondsCount);
                    }
                }

                // react to authentication status changes
                sdk.AuthenticationStatusChanged += (sender, status) =>
                {
                    // Only NotAuthenticated and Authenticated are handled; any other status leaves
                    // the checks as they are.
                    if (status == AuthenticationStatus.NotAuthenticated)
                    {
                        // guest mode
                        // app updates stop at the next check interval
                        logger.LogInformation("Stopping periodic check...");
                        // The returned task is not awaited, so the handler returns before stopping
                        // completes.
                        appMonitor.StopPeriodicUpdateChecksAsync();
                    }
                    else if (status == AuthenticationStatus.Authenticated)
                    {
                        // authenticated user mode
                        try
                        {
                            logger.LogInformation("Starting periodic check...");
                            // periodic app update checks at the configured interval
                            appMonitor.StartPeriodicUpdateChecks(_updateCheckInterval);

                            logger.LogInformation("Initiating update check...");
                            // Runs a check right away instead of waiting for the first interval to
                            // elapse.
                            appMonitor.CheckUpdates(true);
                        }
                        catch (ConfigurationErrorsException e)
                        {
                            // A configuration error gets the restart dialog on top of the log
                            // entry; any other exception is only logged.
                            logger.LogError(e, "Error while starting periodic update");
                            ShowAppMonitorConfigErrorMessage(containerProvider);
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "Error while starting periodic update");
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Displays dialog to instruct user to restart app and report this to IT if restarting doesn't help
        /// Used when we fail to manually add a monitor for updating the app since we couldn't find the app config setting requiring us to manually add it.
        /// </summary>
        private void ShowAppMonitorConfigErrorMessage(IContainerProvider containerProvider)
        {
            // Both services are resolved when the error occurs, not when the module initializes.
            var dialogService = containerProvider.Resolve<IDialogService>();
            var shellViewModel = containerProvider.Resolve<IShellViewModel>();

            // The dialog has a single restart button, and its callback restarts the application
            // whatever result the dialog returns.
            dialogService.ShowDialog(
                Strings.RestartRequired,
                Strings.UpdateServiceFailed,
                false,
                new List<DialogAction>
                {
                    DialogActionHelper.CreateButton(buttonText: Strings.RestartNow, value: Prism.Services.Dialogs.ButtonResult.OK, style: ResourceHelper.SecondaryButton),
                },
                (IDialogResult args) =>
                {
                    shellViewModel.RestartApplication();
                });
        }
    }
}
