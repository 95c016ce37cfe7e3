using System;
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Modules.Updates.Handlers;
using MELVINIX.Core.Settings;
using MELVINIX.Updates.Models;
using MELVINIX.Updates.Providers;
using Microsoft.Extensions.Logging;

namespace MELVINIX.Core.Modules.Updates.Services
{
    /// <summary>
    /// The apps the program keeps up to date, each with the appcast feeds of its channels and its state handler:
    /// the VPN app, and the threat-protection agent, which ships in the app's product suite.
    /// </summary>
    public class AppUpdateConfigurationProvider
    {
        private readonly UrlSettings _urlSettings;
        private readonly ILogger _logger;
        private readonly VpnAppUpdateHandler _vpnAppUpdateHandler;
        private readonly ThreatProtectionAppUpdateHandler _threatProtectionAppUpdateHandler;

        public AppUpdateConfigurationProvider(UrlSettings urlSettings,
                                              ILoggerProvider loggerProvider,
                                              VpnAppUpdateHandler vpnAppUpdateHandler,
                                              ThreatProtectionAppUpdateHandler threatProtectionAppUpdateHandler)
        {
            _urlSettings = urlSettings ?? throw new ArgumentNullException(nameof(urlSettings));
            _logger = (loggerProvider ?? throw new ArgumentNullException(nameof(loggerProvider))).CreateLogger(nameof(AppUpdateConfigurationProvider));
            _vpnAppUpdateHandler = vpnAppUpdateHandler;
            _threatProtectionAppUpdateHandler = threatProtectionAppUpdateHandler;
        }

        /// <summary>
        /// One monitor per app: the VPN app, checked against its feed, whose items carry both products;
        /// and the agent, not checked on its own (the app's items name its version) but holding its handler and installed version.
        /// </summary>
        public AppMonitorInfo[] GetAppMonitorInfos()
        {
            var urls = _urlSettings;
            var providerFactory = new UpdateProviderFactory(_logger);
            Version appVersion = ApplicationHelper.GetProductVersion();

            // One entry for the agent in both monitors: the version set for the agent is the one the app's product suite compares
            var threatProtectionProduct = new ProductConfig { Name = Strings.ThreatProtectionAppName, ProductAccess = ProductAccess.WebProtection };

            var vpnApp = new AppMonitorInfo(Strings.ApplicationName, urls.VpnAlphaFeedUrl, urls.VpnBetaFeedUrl, urls.VpnInternalBetaFeedUrl, urls.VpnStableFeedUrl)
            {
                DisplayName = Strings.AppNameAlias,
                Provider = providerFactory.CreateSparkleProvider(Strings.ApplicationName),
                Handler = _vpnAppUpdateHandler,
                InstalledVersion = appVersion,
                IsEnabled = true
            };
            vpnApp.ProductConfig.Add(new ProductConfig { Name = Strings.ApplicationName, ProductAccess = ProductAccess.CyviNorVpn, InstalledVersion = appVersion });
            vpnApp.ProductConfig.Add(threatProtectionProduct);

            var threatProtection = new AppMonitorInfo(Strings.ThreatProtectionAppName, urls.VpnAlphaFeedUrl, urls.VpnBetaFeedUrl, urls.VpnInternalBetaFeedUrl, urls.VpnStableFeedUrl)
            {
                DisplayName = Strings.ThreatProtectionPro,
                Provider = providerFactory.CreateSparkleProvider(Strings.ThreatProtectionAppName),
                Handler = _threatProtectionAppUpdateHandler,
                IsEnabled = false
            };
            threatProtection.ProductConfig.Add(threatProtectionProduct);

            _logger.LogInformation("Apps to monitor: {App} {Version} on {StableFeed}; {Agent} in its product suite", vpnApp.Name, appVersion, urls.VpnStableFeedUrl, threatProtection.Name);
            return new[] { vpnApp, threatProtection };
        }
    }
}
