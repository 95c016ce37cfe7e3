using System;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Prism.Ioc;
using MELVINIX.Assets;
using MELVINIX.Common.Infrastructure;
using MELVINIX.Core.Common.Interface;
using MELVINIX.Core.Model;
using MELVINIX.Core.Modules;
using MELVINIX.Core.Modules.ThreatProtection;
using MELVINIX.Core.Modules.ThreatProtection.Service;
using MELVINIX.Core.Modules.ThreatProtection.Services;
using MELVINIX.Core.Services;
using MELVINIX.Core.Services.Telemetry;
using MELVINIX.Core.Strategies.SystemTrayIcon;
using MELVINIX.Core.Views;
using MELVINIX.Core.Modules.Browser.Services;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.Telemetry.Services;
using CyviNor.Common.Interface;
using CyviNor.Helpers;
using CyviNor.Modules.Home.ViewModels;
using CyviNor.Modules.Main;
using CyviNor.Services;
using CyviNor.Services.Dialogs.ViewModels;
using CyviNor.Services.Dialogs.Views;
using CyviNor.ViewModels;
using CyviNor.ViewModels.Services;
using MapControl;
using VpnSDK.Interfaces;
using WPFLocalizeExtension.Engine;

namespace MELVINIX.Core
{
    /// <summary>
    /// The registrations of the application: the SDK, the settings, telemetry, the shared services and the dialogs.
    /// </summary>
    public partial class AppBase
    {
        private const int TelemetryConfigTimeoutSeconds = 5;

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            ApplyDefaultConfiguration();
            ApplyUserConfiguration();

            _sdk = CreateSDK();
            _darkMapLayer = new MapTileLayer { Background = Brushes.DimGray };
            _lightMapLayer = new MapTileLayer { Background = Brushes.Gainsboro };

            containerRegistry.RegisterInstance(typeof(ISDKInternal), _sdk);
            containerRegistry.RegisterInstance(typeof(ILoggerProvider), LoggerProvider);
            containerRegistry.RegisterInstance(typeof(IConfiguration), Config);
            containerRegistry.RegisterInstance(typeof(AppSettingsManager), AppSettingsManagerInstance);
            containerRegistry.RegisterInstance(typeof(IAppSettingsManager), AppSettingsManagerInstance);
            containerRegistry.RegisterInstance(typeof(ITelemetryService), _telemetryService);
            containerRegistry.RegisterInstance(typeof(SentryTelemetryConfiguration), _telemetryConfiguration);
            containerRegistry.RegisterSingleton<HomeViewModel>(container => new HomeViewModel(
                container.Resolve<ISDKInternal>(),
                container.Resolve<LocationService>(),
                container.Resolve<ConnectionService>(),
                container.Resolve<AppSettingsManager>(),
                container.Resolve<ILoggerProvider>(),
                container.Resolve<Prism.Events.IEventAggregator>(),
                _darkMapLayer,
                _lightMapLayer,
                container.Resolve<NarratorService>()));

            containerRegistry.RegisterSingleton<TrayIconStrategyBase, AccountSuspendedStrategy>();
            containerRegistry.RegisterSingleton<TrayIconStrategyBase, KillSwitchStrategy>();
            containerRegistry.RegisterSingleton<TrayIconStrategyBase, ThreatProtectionStrategy>();
            containerRegistry.RegisterSingleton<TrayIconStrategyBase, NoThreatProtectionStrategy>();
            containerRegistry.RegisterSingleton<TrayIconStrategyBase, DefaultFallbackStrategy>();

            containerRegistry.RegisterSingleton<ShellViewModel>();
            containerRegistry.RegisterSingleton<IShellViewModel>(container => container.Resolve<ShellViewModel>());
            containerRegistry.RegisterSingleton<LocationService>();
            containerRegistry.RegisterSingleton<ConnectionService>();
            containerRegistry.RegisterSingleton<UserAccountService>();
            containerRegistry.RegisterSingleton<NarratorService>();
            containerRegistry.RegisterSingleton<AppCacheManager>();
            containerRegistry.RegisterSingleton<DomainCacheManager>();
            containerRegistry.RegisterSingleton<AppListProvider>();
            containerRegistry.RegisterSingleton<FlagsManager>();
            containerRegistry.RegisterSingleton<SpotlightNavigatorService>();
            containerRegistry.RegisterSingleton<SystemTrayIconProvider>();
            containerRegistry.RegisterSingleton<ModuleManager>();
            containerRegistry.RegisterSingleton<CommandLineHelper>();
            containerRegistry.RegisterSingleton<TelemetryTagProvider>();
            containerRegistry.RegisterSingleton<IWebMessageHandler, ThreatProtectionWebMessageHandler>();
            containerRegistry.RegisterSingleton<IWebMessageHandler, SecureBrowserWebMessageHandler>();
            containerRegistry.RegisterSingleton<WebMessageHandler>();

            RegisterOrchestratorTypes(containerRegistry);
            ThreatProtectionModule.RegisterServiceTypes(containerRegistry);
            containerRegistry.RegisterSingleton<ProcessMonitorService>();
            containerRegistry.RegisterSingleton<ThreatProtectionNotificationService>();
            containerRegistry.RegisterSingleton<ThreatNotificationManager>();

            containerRegistry.RegisterDialog<DialogView>();
            containerRegistry.RegisterDialog<ExtendedDialogView>();
            containerRegistry.RegisterDialog<LearnMoreConfirmation, LearnMoreConfirmationViewModel>();
            containerRegistry.RegisterDialog<RestartConfirmation>();
        }

        /// <summary>
        /// Applies the saved language and theme; with no saved language, English until the system's language is available.
        /// </summary>
        private void ApplyUserConfiguration()
        {
            string culture = AppSettingsManagerInstance.Settings.Culture;
            if (string.IsNullOrEmpty(culture))
            {
                culture = DefaultLanguageCode;
                if (LocalizeDictionary.Instance.MergedAvailableCultures.Contains(_systemCurrentUICulture))
                {
                    culture = _systemCurrentUICulture.TwoLetterISOLanguageName;
                }
                else
                {
                    LocalizeDictionary.Instance.MergedAvailableCultures.CollectionChanged += MergedAvailableCulturesCollectionChanged;
                }
            }

            SetCulture(culture);
            SetTheme(AppSettingsManagerInstance.Settings.Theme);
        }

        /// <summary>
        /// The remote telemetry configuration (DSN, sampling, blocked events), read before the service starts.
        /// </summary>
        private void ApplyRemoteTelemetryConfiguration(SentryTelemetryConfiguration configuration)
        {
            configuration.RemoteConfig = TelemetryRemoteConfigService.Fetch(TelemetryConfigUrl, TelemetryConfigTimeoutSeconds);
        }
    }
}
