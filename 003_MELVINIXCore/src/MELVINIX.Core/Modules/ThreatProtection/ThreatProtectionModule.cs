/*
 * Plugs the threat protection feature into a Prism shell. Services are registered through the
 * static RegisterServiceTypes, while RegisterTypes adds the navigator, error providers, view
 * models and dialogs, all as singletons so every resolve shares one instance. When Prism calls
 * OnInitialized, the module resolves its view and publishes a ModuleRegistrationEvent so the shell
 * can add the tab. It then starts compatibility checks in the background, creates key view models
 * early, and starts the web protection, battery interruption and daily telemetry services. Finally
 * it gives the telemetry configuration two callbacks, one for the installed threat protection
 * version and one for detected antivirus; an exception at any step is logged and skips every later
 * step.
 */
using MELVINIX.Core.Common;
using MELVINIX.Common.Infrastructure;
using MELVINIX.Core.Modules.ThreatProtection.ErrorProvider;
using MELVINIX.Core.Modules.ThreatProtection.Service;
using MELVINIX.Core.Modules.ThreatProtection.ViewModels;
using MELVINIX.Core.Modules.ThreatProtection.Views;
using MELVINIX.Core.Services.Telemetry;
using MELVINIX.Assets;
using MELVINIX.ThreatProtection;
using MELVINIX.Updates;
using CyviNor.Dtos;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Services;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection
{
    /// <summary>
    /// Threat Protection module
    /// </summary>
    public class ThreatProtectionModule : IModule
    {
        /// <summary>
        /// Passed as DisplayIndex in the tab registration to place the tab among the shell's
        /// navigation entries.
        /// </summary>
        private const int NavigationDisplayIndex = 2;

        #region  Fields

        private readonly ILogger _logger;

        #endregion

        /// <summary>
        /// Kept from the constructor; OnInitialized publishes the tab registration through it.
        /// </summary>
        private IEventAggregator Aggregator { get; set; }

        /// <summary>
        /// Both arguments are required: Guard rejects null before anything is stored, and the
        /// logger uses the module's class name as its category.
        /// </summary>
        public ThreatProtectionModule(IEventAggregator aggregator, ILoggerProvider loggerProvider)
        {
            Guard.Requires.NotNull(aggregator, nameof(aggregator));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Aggregator = aggregator;
            _logger = loggerProvider.CreateLogger(nameof(ThreatProtectionModule));
        }

        /// <summary>
        /// registers the services and views with IOC container
        /// </summary>
        public static void RegisterServiceTypes([NotNull] IContainerRegistry containerRegistry)
        {
            // Static, so it can be called on a container registry without a module instance; each
            // service is a singleton, so every later resolve, including those in OnInitialized,
            // shares one instance.
            containerRegistry.RegisterSingleton<LicenseSyncService>();
            containerRegistry.RegisterSingleton<UrlScanErrorAggregator>();
            containerRegistry.RegisterSingleton<ErrorActivityAggregator>();
            containerRegistry.RegisterSingleton<WebProtectionService>();
            containerRegistry.RegisterSingleton<ThreatProtectionService>();
            containerRegistry.RegisterSingleton<ThreatProtectionDailyTelemetryService>();
            containerRegistry.RegisterSingleton<ThreatProtectionCompatibilityService>();
            containerRegistry.RegisterSingleton<AntiVirusConflictChecker>();
        }

        /// <summary>
        /// Registers the module's services, the view models its views share, and its dialogs.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // the services (RegisterServiceTypes) are registered at start by AppBase: the update handler and the exit
            // confirmation use them before this on-demand module loads
            containerRegistry.RegisterSingleton<ScanOnBatteryInterruptionService>();
            containerRegistry.RegisterSingleton<ThreatProtectionNavigator>();
            containerRegistry.RegisterSingleton<ErrorActionHandler>();
            // Two implementations are registered with the same ErrorProvider base type as their
            // service type.
            containerRegistry.RegisterSingleton<ErrorProvider.ErrorProvider, AgentErrorProvider>();
            containerRegistry.RegisterSingleton<ErrorProvider.ErrorProvider, ManagedProductErrorProvider>();
            containerRegistry.RegisterSingleton<ThreatProtectionErrorFactory>();

            // one instance per view model: resolved at start (to subscribe early), by the navigator and by the views
            containerRegistry.RegisterSingleton<ThreatProtectionViewModel>();
            containerRegistry.RegisterSingleton<ThreatProtectionTabViewModel>();
            containerRegistry.RegisterSingleton<ThreatProtectionErrorViewModel>();
            containerRegistry.RegisterSingleton<ThreatProtectionActivityViewModel>();
            containerRegistry.RegisterSingleton<ThreatProtectionDeviceProtectionViewModel>();
            containerRegistry.RegisterSingleton<ThreatProtectionThreatsViewModel>();
            containerRegistry.RegisterSingleton<ThreatProtectionAllowedListViewModel>();
            containerRegistry.RegisterSingleton<ThreatProtectionQuarantineViewModel>();
            containerRegistry.RegisterSingleton<ThreatProtectionSettingsViewModel>();
            containerRegistry.RegisterSingleton<ThreatProtectionDefinitionStatusViewModel>();
            containerRegistry.RegisterSingleton<ThreatProtectionAgentUpdateErrorViewModel>();

            // Registers the two dialog views with Prism's dialog service so they can be shown by
            // name.
            containerRegistry.RegisterDialog<AddScheduledScanDialogView>();
            containerRegistry.RegisterDialog<DeviceScanReportView>();
        }

        /// <summary>
        /// Registers a tab for Threat Protection with the UI shell.
        /// </summary>
        public void OnInitialized([NotNull] IContainerProvider containerProvider)
        {
            // One try covers every step below, so an exception from any of them is logged and all
            // later steps are skipped; e.g. if the view fails to resolve, no tab is published and
            // no service starts.
            try
            {
                _logger.LogInformation("Inside RunOnDisplayThreadAsync - resolving ThreatProtectionTabView");
                var view = containerProvider.Resolve<ThreatProtectionView>();
                _logger.LogInformation("ThreatProtectionView resolved successfully");
                _logger.LogDebug("ThreatProtectionModule.OnInitialized() called - starting module initialization");
                
                // Null when the application resources hold no Style under this key; the
                // registration then carries a null IconStyle.
                var tabIconStyle = Application.Current.Resources["TabIconThreatProtection"] as Style;

                // Describes the tab to the shell: no header, normal transition, and the tooltip
                // key shown while the tab is disabled.
                var navInfo = new ModuleRegistration
                {
                    Id = ScreenType.ThreatProtectionPro,
                    View = view,
                    IconStyle = tabIconStyle,
                    ShowHeader = false,
                    TransitionType = TransitionType.Normal,
                    DisabledToolTipKey = "SecureBrowserUnavailablePlan",
                    DisplayIndex = NavigationDisplayIndex,
                    ModuleName = nameof(ThreatProtectionModule)
                };

                // Published before any service starts, so a later exception does not withdraw the
                // tab.
                Aggregator.GetEvent<ModuleRegistrationEvent>().Publish(navInfo);
                var compatibilityService = containerProvider.Resolve<ThreatProtectionCompatibilityService>();

                // Not awaited: OnInitialized carries on at once, and a fault reaches only the log
                // through this continuation, which runs on the thread pool and only when the task
                // faults.
                compatibilityService.InitializeAsync()
                    .ContinueWith(
                        task => _logger.LogError(task.Exception, "Threat Protection compatibility initialization faulted."),
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnFaulted,
                        TaskScheduler.Default);
                // Creates the view model singletons here, ahead of the services started below.
                ResolveViewModel(containerProvider);
                var webProtectionService = containerProvider.Resolve<WebProtectionService>();

                webProtectionService.StartThreatProtectionService();
                
                // Start battery/AC interruption handler for scheduled scans
                var batteryInterruptionService = containerProvider.Resolve<Modules.ThreatProtection.Service.ScanOnBatteryInterruptionService>();
                batteryInterruptionService.Start();

                // Start the daily threat-protection telemetry scheduler.
                var tpDailyTelemetry = containerProvider.Resolve<ThreatProtectionDailyTelemetryService>();
                tpDailyTelemetry.Start();

                // Wire up the installed-TP-version telemetry provider so every
                // outgoing Sentry event captures the current Threat Protection
                // app version. Resolved lazily on every hook call so the value
                // reflects updates without requiring a module reload.
                WireInstalledTpVersionTelemetryProvider(containerProvider);
                WireDetectedAntivirusTelemetryProvider(containerProvider);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during ThreatProtection UI registration");
            }

            // Runs whether or not the try block failed.
            _logger.LogDebug("ThreatProtectionModule.OnInitialized() completed successfully.");
        }

        /// <summary>
        /// Resolve ViewModels to ensure they subscribe to events even before their views are loaded
        /// </summary>
        /// <param name="container">The container provider</param>
        private void ResolveViewModel([NotNull] IContainerProvider container)
        {
            // Each resolve creates the singleton registered in RegisterTypes, so the view later
            // bound to it gets this same instance; only six of the registered view models are
            // created early.
            container.Resolve<MELVINIX.Core.Modules.ThreatProtection.ViewModels.ThreatProtectionSettingsViewModel>();
            container.Resolve<MELVINIX.Core.Modules.ThreatProtection.ViewModels.ThreatProtectionActivityViewModel>();
            container.Resolve<MELVINIX.Core.Modules.ThreatProtection.ViewModels.ThreatProtectionDeviceProtectionViewModel>();
            container.Resolve<MELVINIX.Core.Modules.ThreatProtection.ViewModels.ThreatProtectionThreatsViewModel>();
            container.Resolve<MELVINIX.Core.Modules.ThreatProtection.ViewModels.ThreatProtectionDefinitionStatusViewModel>();
            container.Resolve<MELVINIX.Core.Modules.ThreatProtection.ViewModels.ThreatProtectionAgentUpdateErrorViewModel>();
        }

        /// <summary>
        /// Registers a delegate on <see cref="Model.SentryTelemetryConfiguration.ThreatProtectionVersionProvider"/>
        /// that reads the installed Threat Protection version from <see cref="AppUpdateService"/>.
        /// Must be called after DI is configured, as it resolves services lazily.
        /// </summary>
        /// <param name="containerProvider">The container provider.</param>
        private void WireInstalledTpVersionTelemetryProvider(IContainerProvider containerProvider)
        {
            // Resolved once here; the delegate captures appUpdateService, so each call asks it
            // again for the version instead of reading a value stored now.
            var telemetryConfig = containerProvider.Resolve<Model.SentryTelemetryConfiguration>();
            var appUpdateService = containerProvider.Resolve<AppUpdateService>();

            telemetryConfig.ThreatProtectionVersionProvider = () =>
            {
                var version = appUpdateService.GetInstalledVersion(Strings.ThreatProtectionAppName);
                // new Version() is 0.0 and counts as no installed version: null or 0.0 yields
                // null, while 2.5.1 yields "2.5.1".
                if (version is null || version.Equals(new Version()))
                {
                    return null;
                }
                return version.ToString();
            };
        }

        private void WireDetectedAntivirusTelemetryProvider(IContainerProvider containerProvider)
        {
            var telemetryConfig = containerProvider.Resolve<Model.SentryTelemetryConfiguration>();
            var checker = containerProvider.Resolve<AntiVirusConflictChecker>();

            // Assigns the checker's method itself, so the telemetry configuration calls it on the
            // singleton checker each time it needs the installed antivirus.
            telemetryConfig.InstalledAntivirusProvider = checker.GetInstalledAntivirusIfKnown;
        }
    }
}
