/*
 * Bootstraps the Prism/WPF desktop application. The constructor runs before the container exists:
 * it enforces one running instance per Windows user, loads appsettings.json, builds the Serilog
 * pipeline, hooks the global exception handlers and creates the telemetry service. Prism later
 * calls CreateShell and OnInitialized, which resolve startup services, start the web message
 * handler and attach entitlement tags to the telemetry configuration built during construction.
 * Container helpers build the VPN SDK from the OpenVPN and WireGuard settings and register the
 * orchestrator types, with a single OrchestratorClient cached in a static field. On exit, services
 * are disposed one at a time before the SDK and the base shutdown run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Prism.DryIoc;
using Prism.Ioc;
using Prism.Modularity;
using Serilog;
using Serilog.Events;
using Serilog.Exceptions;
using Serilog.Extensions.Logging;
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Model;
using MELVINIX.Core.Modules;
using MELVINIX.Core.Modules.ThreatProtection.Service;
using MELVINIX.Core.Providers;
using MELVINIX.Core.Services;
using MELVINIX.Orchestrator.Core.Client;
using MELVINIX.Orchestrator.Core.Factories;
using MELVINIX.Orchestrator.Core.Installation;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Product;
using MELVINIX.Orchestrator.Core.Services;
using MELVINIX.Telemetry;
using MELVINIX.Telemetry.Constants;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Factory;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.ThreatProtection;
using MELVINIX.Updates;
using CyviNor.Enums;
using CyviNor.Services;
using CyviNor.Views;
using MapControl;
using UILib.Utils;
using UILib.Utils.Interop;
using VpnSDK;
using VpnSDK.DTO;
using VpnSDK.Interfaces;
using WPFLocalizeExtension.Engine;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace MELVINIX.Core
{
    public partial class AppBase : PrismApplication
    {
        protected const string DefaultLanguageCode = "en";
        private const string _logFileName = "diagnostics.log";
        /// <summary>
        /// Each file line holds hour:minute:second, the level, the logger's source context and the
        /// message, followed by any exception on the next lines.
        /// </summary>
        private const string _logFormat = "{Timestamp:HH:mm:ss} [{Level}] ({SourceContext}) {Message}{NewLine}{Exception}";

        /// <summary>
        /// Holds the OrchestratorClient handed out by the container factory in
        /// RegisterOrchestratorTypes. It is static so every call of that factory shares it, and
        /// _orchestratorClientLock guards its creation.
        /// </summary>
        private static OrchestratorClient _orchestratorClientInstance;
        private static readonly object _orchestratorClientLock = new object();
        /// <summary>
        /// The name includes the Windows user name, so each user gets a separate instance. The
        /// mutex is created with initial ownership requested and is checked again in
        /// EnforceSingleInstance.
        /// </summary>
        private static Mutex _mutex = new Mutex(true, Strings.ApplicationName + "-IS-COOL" + Environment.UserName);

        /// <summary>
        /// True only while ExitApplication runs Dispose, so a nested ExitApplication call during
        /// that time returns at once.
        /// </summary>
        private bool _isTerminating;
        private ISDKInternal _sdk;
        private Dictionary<string, string[]> _openConfig;
        private bool _disposed;
        private ILogger _logger;
        private MapTileLayer _darkMapLayer;
        private MapTileLayer _lightMapLayer;
        private ITelemetryService _telemetryService;
        private SentryTelemetryConfiguration _telemetryConfiguration;
        /// <summary>
        /// Latest snapshot of entitlement tags, or null when the user has no product access. It is
        /// written and read with Volatile so the telemetry provider delegate sees the value the
        /// ProductAccessChanged handler last wrote.
        /// </summary>
        private IDictionary<string, string> _entitlementTags;
        /// <summary>
        /// Neutral culture built from the two-letter code of the startup UI culture (de-AT becomes
        /// de), so MergedAvailableCulturesCollectionChanged compares by language only, not by
        /// region.
        /// </summary>
        private CultureInfo _systemCurrentUICulture = new CultureInfo(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

        public AppBase()
        {
            // Must run before the ApplicationHelper.GetFolderPath calls below, which supply the
            // configuration base path and the log folder.
            ApplicationHelper.Initialize(new ApplicationInfoProvider());
            // A second instance for the same user exits here, before any logging or configuration
            // is set up.
            EnforceSingleInstance();

            // appsettings.json is optional and reloads when it changes. Config must exist before
            // GetMinimumLogLevel reads it a few lines down.
            Config = new ConfigurationBuilder()
                .SetBasePath(ApplicationHelper.GetFolderPath(AppFolder.ProductRoot))
                .AddJsonFile("appsettings.json", true, true)
                .Build();

            LogEventLevel minimumLevel = GetMinimumLogLevel();

            // The global minimum level filters events before they reach any sink, so the Verbose
            // limits on the observer and file sinks do not lower it. Each event is also pushed
            // into LogSubject. The file rolls at 2097152 bytes (2 MiB) and at most 5 files are
            // kept.
            Log.Logger = new LoggerConfiguration()
                .Enrich.FromLogContext()
                .Enrich.WithExceptionDetails()
                .Enrich.WithDemystifiedStackTraces()
                .WriteTo.Observers(events => events.Subscribe(LogSubject), LogEventLevel.Verbose, null)
                .MinimumLevel.Is(minimumLevel)
                .WriteTo.File(
                    Path.Combine(LogFilesFolder, LogFileName),
                    LogEventLevel.Verbose,
                    _logFormat,
                    fileSizeLimitBytes: 2097152L,
                    rollingInterval: RollingInterval.Infinite,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 5)
                .CreateLogger();

            // Built with a null logger, so it wraps the static Log.Logger configured above.
            // Microsoft.Extensions.Logging loggers created from it therefore write to the same
            // sinks.
            LoggerProvider = new SerilogLoggerProvider(null, false);
            _logger = LoggerProvider.CreateLogger("App");
            _logger.LogInformation("Logger initialized with minimum level: {MinimumLevel}", minimumLevel);
            _logger.LogInformation("=== {AssemblyName} v{Version} ({BuildType}) {DateTime} ===",
                AssemblyName,
                Assembly.GetEntryAssembly().GetName().Version,
                ApplicationHelper.BuildVariant,
                DateTime.Now.ToString("yyyy - MM - dd HH: mm:sszzz"));
            _logger.LogInformation("Windows Build Number: {BuildNumber}", DiagnosticsHelper.GetOperatingSystemVersion());

            // Both handlers are hooked before settings and telemetry are created, so failures in
            // those steps are also reported.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            AppSettingsManagerInstance = AppSettingsManager.GetInstance(LoggerProvider.CreateLogger("App.Settings"));

            // Guarded because Application.Current may be null. With OnMainWindowClose, closing the
            // shell window shuts the application down.
            if (Application.Current != null)
            {
                Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            }

            // Creates _telemetryService and _telemetryConfiguration, which OnInitialized and
            // WireEntitlementTelemetryProvider later depend on.
            SetupTelemetry();
        }

        public static string AssemblyName => Assembly.GetEntryAssembly().GetName().Name;

        public static string AppFilesFolder => ApplicationHelper.GetFolderPath(AppFolder.ProductCacheRoot);

        public static string LogFilesFolder => ApplicationHelper.GetFolderPath(AppFolder.Diagnostics);

        public static string LogFileName => _logFileName;

        public static string CustomUserAgent
        {
            get
            {
                string version = Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString() ?? "Unknown";
                return ApplicationName + "/" + version + " (Windows)";
            }
        }

        /// <summary>
        /// Keeps the last 100 log events, so a subscriber that attaches late still receives recent
        /// history. It is fed by the observer sink set up in the constructor.
        /// </summary>
        public static ReplaySubject<LogEvent> LogSubject { get; } = new ReplaySubject<LogEvent>(100);

        public static byte[] Entropy { get; } = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

        protected virtual string TelemetryConfigUrl { get; } = string.Empty;

        protected static string ApiKey => Strings.ApiKey;

        protected static string AuthToken => Strings.AuthToken;

        protected static string LoginApiUrl => Strings.LoginApiUrl;

        protected static string ApplicationName => Strings.ApplicationName;

        protected static string CalloutDriverServiceName => Strings.CalloutDriverServiceName;

        protected static TimeSpan ServerlistCacheExpiration => TimeSpan.FromDays(1);

        protected static ILoggerProvider LoggerProvider { get; set; }

        protected static AppSettingsManager AppSettingsManagerInstance { get; set; }

        protected virtual string DebugTelemetryDsn { get; }

        protected virtual string ReleaseTelemetryDsn { get; }

        protected ILogger Logger => _logger;

        /// <summary>
        /// Built once, on first access. Keys are OpenVPN option names, and a null value marks an
        /// option with no arguments. The ca path is wrapped in quotes with its backslashes doubled,
        /// so C:\App\OpenVPN\ca.crt becomes "C:\\App\\OpenVPN\\ca.crt".
        /// </summary>
        protected Dictionary<string, string[]> OpenVpnConfig => _openConfig ??= new Dictionary<string, string[]>
        {
            { "client", null },
            { "dev", new[] { "tun" } },
            { "resolv-retry", new[] { "infinite" } },
            { "connect-timeout", new[] { "30" } },
            { "hand-window", new[] { "30" } },
            { "connect-retry-max", new[] { "1" } },
            { "nobind", null },
            { "persist-key", null },
            { "persist-tun", null },
            { "mute-replay-warnings", null },
            { "persist-remote-ip", null },
            { "remote-cert-tls", new[] { "server" } },
            { "ca", new[] { "\"" + Path.Combine(ApplicationHelper.GetFolderPath(AppFolder.ProductRoot), "OpenVPN", Strings.OpenVPNCertificatePath).Replace("\\", "\\\\") + "\"" } },
            { "compress", null },
            { "verb", new[] { "3" } },
            { "auth", new[] { "SHA256" } },
            { "auth-user-pass", null },
            { "remap-usr1", new[] { "SIGTERM" } }
        };

        private static IConfiguration Config { get; set; }

        /// <summary>
        /// Returns null rather than false when the SDK cannot be resolved, so callers can tell
        /// "unknown" apart from "not elevated".
        /// </summary>
        public static bool? IsElevated()
        {
            if (!TryGetSdk(out ISDKInternal sdk))
            {
                return null;
            }

            return sdk.IsElevated;
        }

        public static bool IsDebug()
        {
            return false;
        }

        public static bool IsInternalBeta()
        {
            return false;
        }

        public static bool IsAlphaChannel()
        {
            return false;
        }

        public static string GetApplicationName() => Strings.ApplicationName ?? "UnknownApp";

        /// <summary>
        /// Matches level names case-insensitively, and Enum.TryParse also accepts numbers. For
        /// example, "debug" gives Debug, "3" gives Warning and "loud" falls back to Information. A
        /// missing or blank setting, or a Config that has not been built yet, also gives
        /// Information.
        /// </summary>
        public static LogEventLevel GetMinimumLogLevel()
        {
            LogEventLevel defaultLevel = LogEventLevel.Information;
            string configuredLevel = Config?["LogLevel"];
            if (string.IsNullOrWhiteSpace(configuredLevel))
            {
                return defaultLevel;
            }

            return Enum.TryParse(configuredLevel, true, out LogEventLevel level) ? level : defaultLevel;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected override Window CreateShell()
        {
            return Container.Resolve<ShellView>();
        }

        protected virtual ISDKInternal CreateSDK()
        {
            // Builds the VPN SDK from static settings, so AppSettingsManagerInstance must already
            // exist; the constructor ensures this. Tokens refresh automatically, the server list
            // is cached for one day under the product cache folder, and the WireGuard connection
            // disconnects when PQC fails. The WireGuard configuration passes through
            // ApplyPqcTestHooks, which returns it unchanged.
            return new SDKBuilder<ISDKInternal>()
                .SetApiKey(ApiKey)
                .SetApiBaseUrl(AppSettingsManagerInstance.Settings.Urls.ApiUrls)
                .SetApplicationName(ApplicationName)
                .SetAutomaticRefreshTokenHandling(true)
                .SetLoggerProviders(new List<ILoggerProvider> { LoggerProvider })
                .SetOpenVpnConfiguration(new OpenVpnConfiguration
                {
                    ConfigurationFileOptions = OpenVpnConfig,
                    TapDeviceFriendlyName = Strings.OpenVPNTapDeviceFriendlyName
                })
                .SetWireguardConfiguration(ApplyPqcTestHooks(new WireguardConfiguration
                {
                    ConfigDirectory = ApplicationHelper.GetFolderPath(AppFolder.WireGuard),
                    ConnectionName = ApplicationName,
                    PeerApiUrl = Strings.WireguardPeerApiUrl,
                    DisconnectOnPqcFailure = true
                }))
                .SetServerListCache(ServerlistCacheExpiration)
                .SetServerListCacheDirectory(ApplicationHelper.GetFolderPath(AppFolder.ProductCacheRoot))
                .Create();
        }

        protected virtual void ApplyDefaultConfiguration()
        {
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Resolving these two constructs them at startup. The returned instances are not kept
            // here.
            Container.Resolve<ManagedProductModuleLoader>();
            Container.Resolve<ExitConfirmationCoordinator>();

            // Reports a pending settings-migration message, then clears it so a later check finds
            // it empty and does not report it again.
            if (!string.IsNullOrEmpty(AppSettingsManagerInstance.LastMigrationIssue))
            {
                _telemetryService?.RecordMessage(AppSettingsManagerInstance.LastMigrationIssue, null, null, TelemetryLevel.Info, null);
                AppSettingsManagerInstance.LastMigrationIssue = string.Empty;
            }

            try
            {
                WebMessageHandler webMessageHandler = Container.Resolve<WebMessageHandler>();
                // StartAsync is not awaited. This catch therefore sees only failures in resolving
                // the handler or synchronous throws; faults stored in the returned task are not
                // observed here.
                webMessageHandler?.StartAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error while starting web message handler service");
            }

            // Relies on _telemetryConfiguration having been set by SetupTelemetry in the
            // constructor.
            WireEntitlementTelemetryProvider();

            try
            {
                // Records one AntivirusDetected event per installed product name. An empty array
                // records nothing.
                string[] antivirusProducts = DiagnosticsHelper.GetInstalledAntivirus();
                foreach (string antivirus in antivirusProducts)
                {
                    _telemetryService.RecordEvent(
                        TelemetryConstants.Events.AntivirusDetected,
                        new Dictionary<string, string> { { "detected_antivirus_product", antivirus } },
                        null,
                        TelemetryLevel.Info);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while logging antivirus to sentry");
            }
        }

        protected virtual void SetTheme(ThemeColor theme)
        {
            ResourceHelper.ChangeColor(theme);
        }

        protected override IModuleCatalog CreateModuleCatalog()
        {
            return new ModuleCatalogEx();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Captures the calling chain with file details, so the log shows what triggered the
            // shutdown.
            StackTrace stackTrace = new StackTrace(true);
            _logger.LogWarning("=== AppBase.OnExit() called - Application is shutting down === \nExitCode: {ExitCode}\nStack trace:\n{StackTrace}", e.ApplicationExitCode, stackTrace);

            try
            {
                // Both disposals share one try block, so an exception from the telemetry factory
                // skips disposing the update service.
                TelemetryServiceFactory.Instance.Dispose();
                AppUpdateService appUpdateService = Container.Resolve<AppUpdateService>();
                appUpdateService?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception while disposing the telemetry service.");
            }

            _logger.LogDebug("OnExit() - disposing Threat Protection related services");
            // Each SafeDispose call catches and logs its own failure, so one service throwing does
            // not stop the rest from being disposed.
            SafeDispose<ScanOnBatteryInterruptionService>();
            SafeDispose<WebProtectionService>();
            SafeDispose<LicenseSyncService>();
            SafeDispose<ThreatProtectionService>();
            SafeDispose<WebMessageHandler>();

            _logger.LogDebug("OnExit() - calling ExitApplication()");
            // Disposes the SDK before Prism's own exit handling runs.
            ExitApplication();

            _logger.LogDebug("OnExit() - calling base.OnExit()");
            base.OnExit(e);

            _logger.LogWarning("OnExit() - completed");
        }

        /// <summary>
        /// Runs only once. Exceptions from disposing the SDK are swallowed so shutdown continues,
        /// and _disposed is set even when that disposal fails.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                if (disposing && _sdk != null && !_sdk.IsDisposed)
                {
                    _sdk.Dispose();
                }
            }
            catch
            {
            }

            _disposed = true;
        }

        protected virtual void SetCulture(string languageCode)
        {
            try
            {
                // An unknown or malformed code makes the CultureInfo constructor throw. The error
                // is logged and the current culture stays in effect.
                LocalizeDictionary.Instance.Culture = new CultureInfo(languageCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception while setting default language.");
            }
        }

        protected virtual ITelemetryService GetTelemetryService()
        {
            // The configuration is stored in _telemetryConfiguration before the remote settings
            // are applied. WireEntitlementTelemetryProvider later attaches its tag provider to
            // this same object.
            SentryTelemetryConfiguration configuration = new SentryTelemetryConfiguration(AppSettingsManager.GetInstance(null), GetTelemetryDsn());
            _telemetryConfiguration = configuration;
            ApplyRemoteTelemetryConfiguration(configuration);
            return TelemetryServiceFactory.Instance.Create(TelemetryServiceType.Sentry, configuration, LoggerProvider);
        }

        /// <summary>
        /// Called only from the container factory in RegisterOrchestratorTypes, under its lock. The
        /// default timeout of 3000000 ms is 50 minutes, and health checks run every 20000 ms, which
        /// is 20 seconds.
        /// </summary>
        private static OrchestratorClient CreateOrchestratorClient(IContainerProvider container)
        {
            ILoggerProvider loggerProvider = container.Resolve<ILoggerProvider>();
            ILogger logger = loggerProvider.CreateLogger("AppBase");
            logger.LogWarning("CreateOrchestratorClient() called - THIS SHOULD ONLY HAPPEN ONCE!");

            ITelemetryService telemetryService = container.Resolve<ITelemetryService>();
            ManagedProductRegistry registry = container.Resolve<ManagedProductRegistry>();

            OrchestratorConfiguration configuration = new OrchestratorConfiguration
            {
                LogDirectory = ApplicationHelper.GetFolderPath(AppFolder.Diagnostics),
                ExecutableName = Strings.OrchestratorExeName,
                DefaultTimeout = TimeSpan.FromMilliseconds(3000000),
                AutoShutdownAfterOperations = true,
                LogLevel = Config?["LogLevel"],
                HealthCheckInterval = TimeSpan.FromMilliseconds(20000),
                AppName = ApplicationHelper.ApplicationName
            };

            logger.LogDebug("Creating OrchestratorClient with configuration: LogDirectory='{LogDirectory}', ExecutableName='{ExecutableName}', DefaultTimeout={DefaultTimeout}ms, AutoShutdown={AutoShutdown}, HealthCheckInterval={HealthCheckInterval}ms",
                configuration.LogDirectory ?? "(null)",
                configuration.ExecutableName ?? "(null)",
                configuration.DefaultTimeout.TotalMilliseconds,
                configuration.AutoShutdownAfterOperations,
                configuration.HealthCheckInterval.TotalMilliseconds);

            OrchestratorClient client = new OrchestratorClient(configuration, loggerProvider, telemetryService, registry);
            logger.LogWarning("CreateOrchestratorClient() finished - returning new instance");
            return client;
        }

        /// <summary>
        /// Any resolution failure, including a container that is not yet available, returns false
        /// instead of throwing.
        /// </summary>
        private static bool TryGetSdk(out ISDKInternal sdk)
        {
            try
            {
                sdk = ContainerLocator.Current.Resolve<ISDKInternal>();
            }
            catch
            {
                sdk = null;
            }

            return sdk != null;
        }

        private static void EnforceSingleInstance()
        {
            try
            {
                // A zero timeout makes WaitOne return at once. It succeeds when this process
                // already owns the mutex from its construction and fails when another process of
                // the same user holds it; in that case WMSHOWME is posted and the process exits
                // with code 0. Exceptions, such as AbandonedMutexException after an owner ended
                // without releasing the mutex, are swallowed and startup continues.
                if (!_mutex.WaitOne(TimeSpan.Zero, true))
                {
                    NativeMethods.PostMessage(0xFFFF, NativeMethods.WMSHOWME, IntPtr.Zero, IntPtr.Zero);
                    Environment.Exit(0);
                }
            }
            catch
            {
            }
        }

        private WireguardConfiguration ApplyPqcTestHooks(WireguardConfiguration configuration)
        {
            return configuration;
        }

        /// <summary>
        /// Takes a tag snapshot now and again on every ProductAccessChanged. The telemetry
        /// configuration reads the snapshot through a delegate, so events carry the latest tags
        /// without calling the account service when they are sent.
        /// </summary>
        private void WireEntitlementTelemetryProvider()
        {
            try
            {
                UserAccountService userAccountService = Container.Resolve<UserAccountService>();

                void SnapshotEntitlementTags(ProductAccess products)
                {
                    try
                    {
                        // A default ProductAccess means no products, so the tags become null. Any
                        // other value asks the account service for fresh tags.
                        Volatile.Write(ref _entitlementTags, products == default(ProductAccess) ? null : userAccountService.GetEntitlementTags());
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Error while snapshotting entitlement telemetry tags");
                    }
                }

                userAccountService.ProductAccessChanged += (sender, products) => SnapshotEntitlementTags(products);
                SnapshotEntitlementTags(userAccountService.UserProducts);

                // If _telemetryConfiguration is null, the resulting exception is caught below and
                // no provider is set, even though the change handler is already attached.
                _telemetryConfiguration.EntitlementTagsProvider = () => Volatile.Read(ref _entitlementTags);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error while wiring the entitlement telemetry provider");
            }
        }

        private void RegisterOrchestratorTypes(IContainerRegistry containerRegistry)
        {
            // Every concrete class in this assembly that implements IProductConfiguration is
            // registered as a singleton under that one interface, so several implementations
            // coexist.
            IEnumerable<TypeInfo> productConfigurationTypes = typeof(AppBase).Assembly.DefinedTypes
                .Where(type => typeof(IProductConfiguration).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract);

            foreach (TypeInfo productConfigurationType in productConfigurationTypes)
            {
                containerRegistry.RegisterSingleton(typeof(IProductConfiguration), productConfigurationType.AsType());
            }

            containerRegistry.RegisterSingleton<IProductConfigurationProvider, ProductConfigurationProvider>();
            containerRegistry.RegisterSingleton<IInstallationChecker, WebProtectionInstallationChecker>();
            containerRegistry.RegisterSingleton<InstallationCheckerFactory>();
            containerRegistry.RegisterSingleton<ManagedProductRegistry>();
            containerRegistry.RegisterSingleton<OrchestratorClient>(container =>
            {
                ILoggerProvider loggerProvider = container.Resolve<ILoggerProvider>();
                ILogger logger = loggerProvider.CreateLogger("AppBase");
                logger.LogDebug("Factory lambda called for OrchestratorClient - _orchestratorClientInstance is {IsNull}", _orchestratorClientInstance == null ? "null" : "NOT null");

                // Double-checked locking on the static field. The outer check skips the lock once
                // the client exists. The inner check stops two threads that both saw null from
                // each creating a client.
                if (_orchestratorClientInstance == null)
                {
                    lock (_orchestratorClientLock)
                    {
                        if (_orchestratorClientInstance == null)
                        {
                            logger.LogDebug("Creating new OrchestratorClient instance inside lock");
                            _orchestratorClientInstance = CreateOrchestratorClient(container);
                        }
                        else
                        {
                            logger.LogDebug("Another thread created the instance while waiting for lock");
                        }
                    }
                }
                else
                {
                    logger.LogDebug("Returning cached _orchestratorClientInstance");
                }

                return _orchestratorClientInstance;
            });
            containerRegistry.RegisterSingleton<IManagedProductService, ManagedProductService>();
            containerRegistry.RegisterSingleton<IManagedProductStatusService, ManagedProductStatusService>();
            containerRegistry.RegisterSingleton<ManagedProductModuleLoader>();
        }

        private string GetTelemetryDsn()
        {
            // Always uses the release DSN; DebugTelemetryDsn is not read here.
            return ReleaseTelemetryDsn;
        }

        private void SetupTelemetry()
        {
            _telemetryService = GetTelemetryService();
        }

        private void ExitApplication()
        {
            // Prevents re-entry while Dispose is running. The flag is reset afterwards, but
            // Dispose itself is guarded by _disposed.
            if (_isTerminating)
            {
                return;
            }

            _isTerminating = true;
            Dispose();
            _isTerminating = false;
        }

        private void MergedAvailableCulturesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Runs as cultures are added to the localization dictionary. When the startup language
            // appears, it is saved as the user's culture, the handler unsubscribes so this happens
            // at most once, and the culture is applied. For example, a de-AT UI culture matches
            // when de is added.
            if (e.NewItems != null && e.NewItems.Contains(_systemCurrentUICulture))
            {
                AppSettingsManagerInstance.Settings.Culture = _systemCurrentUICulture.TwoLetterISOLanguageName;
                AppSettingsManagerInstance.Save(false);
                LocalizeDictionary.Instance.MergedAvailableCultures.CollectionChanged -= MergedAvailableCulturesCollectionChanged;
                SetCulture(AppSettingsManagerInstance.Settings.Culture);
            }
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Telemetry records the exception before anything else. The log then gets a
            // demystified stack trace and the settings data.
            _telemetryService?.RecordException((Exception)e.ExceptionObject, null, null);

            Exception exception = (e.ExceptionObject as Exception)?.Demystify();
            if (exception == null)
            {
                return;
            }

            _logger.LogCritical(exception, "Unhandled exception.");
            _logger.LogInformation(AppSettingsManagerInstance?.SettingsDataString);
            _logger.LogInformation("Runtime terminating: {IsTerminating}", e.IsTerminating);

            // With a debugger attached, the exception is rethrown so execution breaks there.
            // Otherwise the threat-protection processes are killed and the application is
            // disposed.
            if (Debugger.IsAttached)
            {
                throw exception;
            }

            TerminateChildProcess();
            Dispose();
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // An aggregate with no inner exceptions is ignored, since the branches below read
            // InnerException.
            if (e.Exception.InnerExceptions.Count <= 0)
            {
                return;
            }

            // If any inner exception is a SocketException with error code 995, the aggregate is
            // only logged at debug level and is not sent to telemetry.
            if (e?.Exception?.InnerExceptions?.Any(ex => ex is SocketException socketException && socketException.ErrorCode == 995) ?? false)
            {
                int threadId = Environment.CurrentManagedThreadId;
                _logger.LogDebug($"UnobservedTaskException Handler: Thread id - {threadId}, Suppressed Exception - {e.Exception}");
            }
            else if (e.Exception.InnerExceptions.All(ex => ex is HttpIOException httpException
                                                           && httpException.HttpRequestError == HttpRequestError.InvalidResponse
                                                           && ex.StackTrace == null))
            {
                // Reached only when every inner exception is an HttpIOException with
                // InvalidResponse and no stack trace. Such failures are logged at information
                // level and not reported.
                _logger.LogInformation("Ignored unobserved HTTP/2 handshake failure (dotnet/runtime#102772): {Cause}", e.Exception.InnerException.GetBaseException().Message);
            }
            else
            {
                // InnerException is the first entry of InnerExceptions, hence "1 of" the count.
                // Only this branch sends the exception to telemetry.
                _logger.LogWarning("Unobserved task exception: {ErrorType}: {Error} (1 of {InnerExceptionCount})",
                    e.Exception.InnerException.GetType().Name,
                    e.Exception.InnerException.Message,
                    e.Exception.InnerExceptions.Count);
                _telemetryService.RecordException(e.Exception, null, null);
            }
        }

        private void TerminateChildProcess()
        {
            // Kills the threat-protection service and agent processes by name, one after the
            // other.
            string[] processNames = { Strings.ThreatProtectionServiceProcessName, Strings.ThreatProtectionAgentProcessName };
            foreach (string processName in processNames)
            {
                ProcessUtils.KillByName(processName);
            }
        }

        /// <summary>
        /// Resolves T from the container and disposes it if it implements IDisposable. Errors in
        /// resolving or disposing are logged, never thrown.
        /// </summary>
        private void SafeDispose<T>()
        {
            try
            {
                T service = Container.Resolve<T>();
                if (service is IDisposable disposable)
                {
                    _logger.LogDebug("Disposing {ServiceName}", typeof(T).Name);
                    disposable.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception while disposing {ServiceName}.", typeof(T).Name);
            }
        }
    }
}
