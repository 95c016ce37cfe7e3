using System;
using System.IO;
using System.Linq;
using MELVINIX.Common.Helpers;
using Microsoft.Extensions.Logging;
using MELVINIX.Common.Enums;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Product;

namespace MELVINIX.Orchestrator.Core.Factories
{
    /// <summary>
    /// Factory for creating OrchestratorCommand instances with product-specific configuration.
    /// </summary>
    public class OrchestratorCommandFactory
    {
        private readonly IProductConfigurationProvider _productConfigurationProvider;

        public OrchestratorCommandFactory(IProductConfigurationProvider productConfigurationProvider)
        {
            _productConfigurationProvider = productConfigurationProvider ?? throw new ArgumentNullException(nameof(productConfigurationProvider));
        }

        /// <summary>
        /// Creates an OrchestratorCommand for product installation.
        /// </summary>
        /// <param name="productAccess">The product to install.</param>
        /// <returns>Configured OrchestratorCommand for installation.</returns>
        public OrchestratorCommand CreateForInstall(ProductAccess productAccess)
        {
            return Create(RequestAction.Install, productAccess);
        }

        /// <summary>
        /// Creates an OrchestratorCommand for product update.
        /// </summary>
        /// <param name="productAccess">The product to update.</param>
        /// <param name="updateUrl">The URL for the product update installer.</param>
        /// <returns>Configured OrchestratorCommand for update.</returns>
        /// <exception cref="ArgumentException">Thrown when updateUrl is null or empty.</exception>
        public OrchestratorCommand CreateForUpdate(ProductAccess productAccess, string updateUrl)
        {
            if (string.IsNullOrWhiteSpace(updateUrl))
                throw new ArgumentException("Update URL cannot be null or empty", nameof(updateUrl));
                
            return Create(RequestAction.Update, productAccess, updateUrl);
        }

        /// <summary>
        /// Creates an OrchestratorCommand for product uninstallation.
        /// </summary>
        /// <param name="productAccess">The product to uninstall.</param>
        /// <returns>Configured OrchestratorCommand for uninstallation.</returns>
        public OrchestratorCommand CreateForUninstall(ProductAccess productAccess)
        {
            return Create(RequestAction.Uninstall, productAccess);
        }

        /// <summary>
        /// Creates an OrchestratorCommand with the specified parameters.
        /// </summary>
        /// <param name="action">The operation to perform.</param>
        /// <param name="productAccess">The product to operate on.</param>
        /// <param name="updateUrl">The update URL (required for Update action).</param>
        /// <returns>Configured OrchestratorCommand.</returns>
        /// <exception cref="ArgumentException">Thrown when parameters are invalid.</exception>
        public OrchestratorCommand Create(RequestAction action, ProductAccess productAccess, string updateUrl = null)
        {
            // None is rejected with ArgumentException before any configuration lookup is made.
            if (productAccess == ProductAccess.None)
                throw new ArgumentException("Product access cannot be None", nameof(productAccess));

            // All four lookups run for every action, so an uninstall still asks the provider for
            // install parameters and a cache path; any of them can throw for an unsupported
            // product.
            var entitlementName = _productConfigurationProvider.GetEntitlementName(productAccess);
            var installParameters = _productConfigurationProvider.GetInstallationParameters(productAccess);
            var sourcePath = _productConfigurationProvider.GetSourceApplicationCachePath(productAccess);
            var installMode = _productConfigurationProvider.GetInstallationMode(productAccess);

            // ManagedProductsRegistryPath is the managed-products root with the entitlement name
            // appended as one extra path segment.
            var command = new OrchestratorCommand
            {
                Action = action,
                ProductAccess = productAccess,
                Mode = installMode,
                SourceApplicationCachePath = sourcePath,
                ManagedProductsRegistryPath = Path.Combine(ApplicationHelper.CompleteManagedProductsRegistryPath, entitlementName),
                Timeout = GetTimeoutForAction(action),
                DisplayName = _productConfigurationProvider.GetAppUninstallDisplayName(productAccess)
            };

            // Only set install/update-specific properties for non-uninstall actions
            if (action == RequestAction.Install || action == RequestAction.Update)
            {
                command.Parameters = installParameters;
            }

            // Set file name based on action
            if (action == RequestAction.Install)
            {
                // Install takes the file name from the configured download URL, while Update uses
                // the caller's URL; Uninstall leaves FileName unset.
                command.FileName = ExtractFileName(_productConfigurationProvider.GetDownloadUrl(productAccess));
            }
            else if (action == RequestAction.Update)
            {
                // Only CreateForUpdate checks for a blank URL before this point; a direct Create
                // call with Update skips that check.
                command.FileName = ExtractFileName(updateUrl);
            }

            return command;
        }

        /// <summary>
        /// Extracts the file name from a download URL.
        /// </summary>
        /// <param name="url">The download URL.</param>
        /// <returns>The file name extracted from the URL.</returns>
        /// <exception cref="ArgumentException">Thrown when the URL is invalid.</exception>
        private static string ExtractFileName(string url)
        {
            // A URL the helper cannot parse becomes an ArgumentException naming the URL, so a bad
            // configured download URL surfaces when the command is created.
            if (!FileSystemHelper.TryGetFileNameFromUrl(url, out var fileName))
                throw new ArgumentException($"Invalid download URL: {url}", nameof(url));

            return fileName;
        }

        /// <summary>
        /// Gets the appropriate timeout for the specified action.
        /// </summary>
        /// <param name="action">The request action.</param>
        /// <returns>The timeout value for the action.</returns>
        private TimeSpan GetTimeoutForAction(RequestAction action)
        {
            // Timeouts depend only on the action; the product has no effect on them.
            return action switch
            {
                RequestAction.Install => TimeSpan.FromMilliseconds(2700000), // 45 minutes for installations
                RequestAction.Update => TimeSpan.FromMilliseconds(2700000),  // 45 minutes for updates
                RequestAction.Uninstall => TimeSpan.FromMilliseconds(300000), // 5 minutes for uninstalls
                _ => TimeSpan.FromMilliseconds(30000)                 // Default 30 seconds
            };
        }
    }
}
