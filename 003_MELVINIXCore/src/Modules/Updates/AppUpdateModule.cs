namespace CyviNor.Modules.Updates
{
    using System;
    using System.Configuration;
    using MELVINIX.Assets;
    using MELVINIX.Common.Enums;
    using MELVINIX.Core;
    using MELVINIX.Core.Modules.Updates.Services;
    using MELVINIX.Updates;
    using MELVINIX.Updates.Models;
    using CyviNor.Services;
    using CyviNor.Utils;
    using CyviNor.ViewModels;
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
        private TimeSpan _updateCheckInterval = TimeSpan.FromHours(2);

        /// <inheritdoc/>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            var loggerProvider = containerProvider.Resolve<ILoggerProvider>();
            var configuration = containerProvider.Resolve<IConfiguration>();
            var logger = loggerProvider.CreateLogger(nameof(AppUpdateModule));
            logger.LogInformation("App update module initialized");
            var appConfigurationProvider = containerProvider.Resolve<AppUpdateConfigurationProvider>();
            var settingsManager = containerProvider.Resolve<AppSettingsManager>();
            var appMonitor = containerProvider.Resolve<AppUpdateService>();

            if (appMonitor != null)
            {
                var appMonitorInfos = appConfigurationProvider.GetAppMonitorInfos();

                foreach (var appMonitorInfo in appMonitorInfos)
                {
                    try
                    {
                        appMonitor.Add(appMonitorInfo);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, $"Error while loading apps to monitor");
                    }
                }

                if (AppBase.IsInternalBeta())
                {
                    // internal beta build
                    logger.LogInformation("Internal Beta build - checking internal beta option {internalBetaOpt}", settingsManager.Settings.InternalBetaOptIn);
                    appMonitor.UpdateChannel = settingsManager.Settings.InternalBetaOptIn ? UpdateChannel.InternalBeta : UpdateChannel.Production;
                }
                else if (AppBase.IsAlphaChannel())
                {
                    // alpha or beta build
                    logger.LogInformation("Alpha channel build - checking alpha/beta options");
                    appMonitor.UpdateChannel = settingsManager.Settings.AlphaOptIn ? UpdateChannel.Alpha : settingsManager.Settings.BetaOptIn ? UpdateChannel.Beta : UpdateChannel.Production;
                }
                else
                {
                    // main or develop build
                    logger.LogInformation("Production build - checking beta option {betaOpt}", settingsManager.Settings.BetaOptIn);
                    appMonitor.UpdateChannel = settingsManager.Settings.BetaOptIn ? UpdateChannel.Beta : UpdateChannel.Production;
                }

                var sdk = containerProvider.Resolve<ISDKInternal>();

                if (configuration is not null)
                {
                    var secondsCount = settingsManager.Settings.UpdateSettings.UpdateCheckInterval;

                    if (secondsCount > 1)
                    {
                        _updateCheckInterval = TimeSpan.FromMinutes(secondsCount);
                        logger.LogWarning("[TEST MODE] Periodic update check interval overridden to {Minutes} minutes.", secondsCount);
                    }
                }

                // react to authentication status changes
                sdk.AuthenticationStatusChanged += (sender, status) =>
                {
                    if (status == AuthenticationStatus.NotAuthenticated)
                    {
                        // guest mode
                        // app updates stop at the next check interval
                        logger.LogInformation("Stopping periodic check...");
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
                            appMonitor.CheckUpdates(true);
                        }
                        catch (ConfigurationErrorsException e)
                        {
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
            var dialogService = containerProvider.Resolve<DialogService>();
            var shellViewModel = containerProvider.Resolve<IShellViewModel>();

            dialogService.ShowDialog(
                Strings.RestartRequired,
                Strings.UpdateServiceFailed,
                false,
                new()
                {
                    DialogActionHelper.CreateButton(caption: Strings.RestartNow, value: Prism.Services.Dialogs.ButtonResult.OK, style: ResourceHelper.SecondaryButton),
                },
                (IDialogResult args) =>
                {
                    shellViewModel.RestartApplication();
                });
        }
    }
}
