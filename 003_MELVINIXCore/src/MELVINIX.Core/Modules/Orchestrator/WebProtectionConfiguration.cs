using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Common.Models;
using MELVINIX.Core.Settings;
using MELVINIX.Orchestrator.Core.Factories;
using MELVINIX.Orchestrator.Core.Product;
using MELVINIX.Orchestrator.Core.Services;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.Updates;
using MELVINIX.Updates.Interfaces;
using CyviNor.Services;
using Microsoft.Extensions.Logging;
using Prism.Ioc;

namespace MELVINIX.Core.Modules.Orchestrator
{
    /// <summary>
    /// WebProtection product configuration implementation
    /// Defines WebProtection product-specific settings and paths
    /// </summary>
    public class WebProtectionConfiguration : IProductConfiguration
    {
        private readonly ILogger _logger;
        private readonly UrlSettings _urlSettings;
        private readonly IContainerProvider _containerProvider;

        /// <summary>
        /// Gets the product type this configuration supports
        /// </summary>
        public ProductAccess ProductAccess => ProductAccess.WebProtection;

        /// <summary>
        /// Initializes a new instance of the WebProtectionConfiguration class
        /// </summary>
        /// <param name="loggerProvider">Logger for this operation</param>
        /// <param name="settingsManager">Application settings</param>
        /// <param name="containerProvider">Container for resolving of services</param>
        /// <exception cref="ArgumentNullException">When loggerProvider or settingsManager is null</exception>
        public WebProtectionConfiguration(ILoggerProvider loggerProvider, AppSettingsManager settingsManager, IContainerProvider containerProvider)
        {
            if (loggerProvider == null) throw new ArgumentNullException(nameof(loggerProvider));
            if (settingsManager == null) throw new ArgumentNullException(nameof(settingsManager));

            _logger = loggerProvider.CreateLogger("WebProtectionConfiguration");
            _urlSettings = settingsManager.Settings.Urls;
            _containerProvider = containerProvider ?? throw new ArgumentNullException(nameof(containerProvider));
        }

        /// <summary>
        /// Gets the entitlement name for this product
        /// </summary>
        /// <returns>The product entitlement name</returns>
        public string GetEntitlementName()
        {
            return "WebProtection";
        }

        /// <summary>
        /// Gets the download URL for the WebProtection installer
        /// </summary>
        /// <returns>Download URL string</returns>
        public string GetDownloadUrl()
        {
            var webProtectionUrl = _urlSettings.WebProtectionInstallerUrl;
            _logger.LogInformation("Using WebProtection installer URL: {Url}", webProtectionUrl);

            return webProtectionUrl;
        }

        /// <summary>
        /// Gets the default source application cache path for the specified product.
        /// </summary>
        public string GetSourceApplicationCachePath(ProductAccess product)
        {
            return ApplicationHelper.GetFolderPath(AppFolder.ProductCacheRoot);
        }

        /// <summary>
        /// Gets the installation mode for the WebProtection product.
        /// This determines whether to use extraction or full MSI installation.
        /// </summary>
        /// <param name="product">The product access type</param>
        /// <returns>The installation mode for this product</returns>
        public InstallationMode GetInstallationMode(ProductAccess product)
        {
            return InstallationMode.Normal; // Matches WiX MajorUpgrade configuration, and uses setupjob for configuration. Change this only after testing custom action execution for non-windows user and lower version OS
        }

        /// <summary>
        /// Gets installation parameters specific to WebProtection integration
        /// </summary>
        /// <returns>Dictionary of installation parameters for WebProtection</returns>
        public Dictionary<string, string> GetInstallationParameters()
        {
            try
            {
                // Get the actual folder paths from ApplicationHelper
                var applicationInstallFolderPath = ApplicationHelper.GetFolderPath(AppFolder.ProductRoot);
                var applicationCachePath = ApplicationHelper.GetFolderPath(AppFolder.ProductCacheRoot);

                // Remove the subfolder name to get base paths
                var baseInstallDir = Path.GetDirectoryName(applicationInstallFolderPath.TrimEnd('\\', '/'));
                var baseCacheDir = Path.GetDirectoryName(applicationCachePath.TrimEnd('\\', '/'));

                var parameters = new Dictionary<string, string>
                {
                    { "INSTALLDIR", baseInstallDir },
                    { "CACHEDIR", baseCacheDir },
                    { "APPNAME", ApplicationHelper.ApplicationName },
                    { "REGISTRYKEY", ApplicationHelper.CompleteVendorRegistryPath },
                    { "ABOUTURL", Strings.AboutUrl },
                    { "PUBLISHER", Strings.CompanyName }
                };

                return parameters;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to generate installation parameters for {Product}", ProductAccess);
                
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Gets the service display name for WebProtection
        /// </summary>
        /// <returns>Service display name</returns>
        public string GetServiceDisplayName()
        {
            return Strings.ThreatProtectionServiceDisplayName;
        }

        /// <summary>
        /// Gets the WebProtection product display name used in Add/Remove Programs
        /// </summary>
        /// <returns>Product display name</returns>
        public string GetAppUninstallDisplayName()
        {
            return Strings.ThreatProtectionAppUninstallDisplayName;
        }

        /// <summary>
        /// Checks if WebProtection requires a forced update based on version compatibility.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>ThreatProtectionUpdateInfo containing update status and URL</returns>
        public async Task<ThreatProtectionUpdateInfo> CheckForceUpdateAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Checking whether TP update is required...");

            // Get current MELVINIX version
            var melvinixVersion = ApplicationHelper.GetProductVersion();

            try
            {
                // Get update information from AppUpdateService
                var appUpdateService = _containerProvider.Resolve<AppUpdateService>();
                appUpdateService.SetInstalledVersion(Strings.ThreatProtectionAppName, await GetInstalledVersionAsync(cancellationToken));
                var updateItems = await appUpdateService.GetAllUpdateItemsAsync(Strings.ApplicationName, ApplicationHelper.BuildVariant, default);

                if (updateItems == null || updateItems.Length == 0)
                {
                    _logger.LogWarning("No update items found for application {appName}", Strings.ApplicationName);
                    return ThreatProtectionUpdateInfo.NoUpdate();
                }

                // We have max 2 versions, one available for update and one available for downgrade. The version that has forceUpdate, is the one for downgrade.
                // And the one that is not for downgrade is the one that is available for update.
                // for TP update, we are only interested in the one that is available for update.
                var referenceItem = updateItems.FirstOrDefault(item => item?.ProductSuitInfo?.Version is Version version && version == melvinixVersion);
                if (referenceItem == null)
                {
                    // should not ever happen
                    _logger.LogWarning("Unable to find the matching {appName} version {version}", Strings.ApplicationName, melvinixVersion);
                    return ThreatProtectionUpdateInfo.NoUpdate();
                }

                var product = referenceItem.ProductSuitInfo.GetProduct(Strings.ThreatProtectionAppName);
                if (product?.IsValid() is not true)
                {
                    _logger.LogInformation("Invalid Threat Protection details.");
                    return ThreatProtectionUpdateInfo.NoUpdate();
                }

                // Record breadcrumb, useful in the case of crash event.
                AddBreadcrumb(referenceItem.ProductSuitInfo);

                // Implement force update logic
                // Force user to check update if any of the condition is true:
                // 1. WebProtection status is "WebProtectionVersionRollback" and installed version is less than the available version (to help user to get the available version)
                // 2. WebProtection status is "WebProtectionVersionUpgrade" to get the new available version

                // In the case where its status is "WebProtectionVersionRollback", no handling for now.
                if (product.Status == VersionCheckStatus.NewerVersionInstalled)
                {
                    _logger.LogInformation("TP installed version {InstalledVersion} is newer than available version {AvailableVersion} - skipping update", 
                        product.InstalledVersion, product.Version);
                    return ThreatProtectionUpdateInfo.NoUpdate();
                }

                if (product.Status == VersionCheckStatus.Outdated)
                {
                    _logger.LogInformation("TP update available for MELVINIX v{MelvinixVersion}; InstalledVersion={version}; AvailableVersion={availableVersion}", melvinixVersion, product.InstalledVersion, product.Version);

                    // Override configurations with latest info
                    _urlSettings.SetAppcastWebProtectionInstallerUrl(product.Url);

                    var managedProductRegistry = _containerProvider.Resolve<ManagedProductRegistry>();
                    if (managedProductRegistry != null)
                    {
                        _logger.LogInformation("Trying to set force update flag...");

                        var registryPath = Path.Combine(ApplicationHelper.CompleteManagedProductsRegistryPath, GetEntitlementName());
                        managedProductRegistry.TrySetThreatProtectionForceCheckFlag(registryPath, true);
                    }
                    else
                    {
                        _logger.LogWarning("Unable to resolve ManagedProductRegistry");
                    }

                    return ThreatProtectionUpdateInfo.UpdateAvailableWith(product.Url, melvinixVersion.ToString());
                }

                _logger.LogInformation("TP is up-to-date. Installed version {version}", product.InstalledVersion);
            }
            catch (Exception ex)
            {
                // Log error but don't propagate - this shouldn't break MELVINIX main app
                _logger.LogError(ex, "Error while enforcing TP update. {version}", melvinixVersion);
            }

            return ThreatProtectionUpdateInfo.NoUpdate();
        }

        /// <summary>
        /// Gets the installed WebProtection version
        /// </summary>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>Installed version or null if not installed</returns>
        public async Task<Version> GetInstalledVersionAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var installationCheckerFactory = _containerProvider.Resolve<InstallationCheckerFactory>();
                var checker = installationCheckerFactory.GetChecker(ProductAccess.WebProtection);

                // Check current installation status
                var status = await checker?.GetInstallationStatusAsync(cancellationToken);
                if (Version.TryParse(status?.Version, out var installedVersion))
                {
                    return installedVersion;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get installed TP version.");
            }

            return new Version();
        }

        private void AddBreadcrumb(IProductSuit productSuit)
        {
            try
            {
                var melvinixItem = productSuit.GetProduct(Strings.ApplicationName);
                var tpItem = productSuit.GetProduct(Strings.ThreatProtectionAppName);

                var displayString = $"Installed version: MELVINIX={melvinixItem?.InstalledVersion}; TP={tpItem?.InstalledVersion}; Available Version: ";
                var traceList = new List<string>();

                if (melvinixItem?.Status == VersionCheckStatus.Outdated)
                {
                    traceList.Add($"MELVINIX={melvinixItem.Version}");
                }

                if (tpItem?.Status == VersionCheckStatus.Outdated)
                {
                    traceList.Add($"TP={tpItem.Version}");
                }

                if (traceList.Any())
                {
                    displayString += string.Join("; ", traceList);
                }

                var telemetryService = _containerProvider.Resolve<ITelemetryService>();
                if (telemetryService != null)
                {
                    telemetryService.AddBreadcrumbs(displayString, TelemetryLevel.Metadata);;
                }
                else
                {
                    _logger.LogWarning("Unable to resolve ITelemetryService");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while adding version breadcrumb");
            }
        }
    }
}
