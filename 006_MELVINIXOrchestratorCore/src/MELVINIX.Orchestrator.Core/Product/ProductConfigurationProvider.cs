/*
 * Maps each product access value to one registered product configuration and forwards every
 * product-specific lookup to it. The map is filled once in the constructor and only read
 * afterwards. Every getter resolves its configuration through GetProductConfiguration, so an
 * unregistered product raises NotSupportedException instead of returning a default.
 * SupportsProduct lets callers test for a product first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELVINIX.Common.Enums;
using Microsoft.Extensions.Logging;

namespace MELVINIX.Orchestrator.Core.Product
{
    /// <summary>
    /// Provides product-specific configuration and identity information
    /// </summary>
    public class ProductConfigurationProvider : IProductConfigurationProvider
    {
        /// <summary>
        /// Keyed by each configuration's own ProductAccess, so at most one configuration per
        /// product survives registration.
        /// </summary>
        private readonly Dictionary<ProductAccess, IProductConfiguration> _productConfigurations;
        private readonly ILogger _logger;

        public ProductConfigurationProvider(
            IEnumerable<IProductConfiguration> productConfigurations,
            ILoggerProvider loggerProvider)
        {
            if (productConfigurations == null)
                throw new ArgumentNullException(nameof(productConfigurations));
            if (loggerProvider == null)
                throw new ArgumentNullException(nameof(loggerProvider));

            _logger = loggerProvider.CreateLogger(nameof(ProductConfigurationProvider));
            _productConfigurations = new Dictionary<ProductAccess, IProductConfiguration>();

            // Register all available product configurations
            foreach (var config in productConfigurations)
            {
                // Unlike ToDictionary, which throws on a duplicate key, indexer assignment lets a
                // later configuration for the same product replace the earlier one after this
                // warning. For example, two WebProtection entries leave only the second.
                if (_productConfigurations.ContainsKey(config.ProductAccess))
                {
                    _logger.LogWarning("Duplicate product configuration registration for {Product} - using latest registration", config.ProductAccess);
                }
                _productConfigurations[config.ProductAccess] = config;
            }

            // The summary lists only the distinct products kept, so duplicates make the count
            // lower than the number of configurations supplied.
            _logger.LogInformation("Registered {Count} product configurations: {Products}", 
                _productConfigurations.Count, 
                string.Join(", ", _productConfigurations.Keys));
        }

        /// <inheritdoc/>
        public string GetEntitlementName(ProductAccess product)
        {
            var config = GetProductConfiguration(product);
            return config.GetEntitlementName();
        }

        /// <inheritdoc/>
        public string GetDownloadUrl(ProductAccess product)
        {
            var config = GetProductConfiguration(product);
            return config.GetDownloadUrl();
        }

        /// <inheritdoc/>
        public Dictionary<string, string> GetInstallationParameters(ProductAccess product)
        {
            var config = GetProductConfiguration(product);
            return config.GetInstallationParameters();
        }

        /// <inheritdoc/>
        public string GetSourceApplicationCachePath(ProductAccess product)
        {
            var config = GetProductConfiguration(product);
            // Unlike the parameterless lookups, the cache path and installation mode calls also
            // pass the product through to the configuration.
            return config.GetSourceApplicationCachePath(product);
        }

        /// <inheritdoc/>
        public InstallationMode GetInstallationMode(ProductAccess product)
        {
            var config = GetProductConfiguration(product);
            return config.GetInstallationMode(product);
        }

        /// <inheritdoc/>
        public string GetServiceDisplayName(ProductAccess product)
        {
            var config = GetProductConfiguration(product);
            return config.GetServiceDisplayName();
        }

        /// <inheritdoc/>
        public string GetAppUninstallDisplayName(ProductAccess product)
        {
            var config = GetProductConfiguration(product);
            return config.GetAppUninstallDisplayName();
        }

        /// <inheritdoc/>
        public bool SupportsProduct(ProductAccess product)
        {
            // This is the only member that answers for an unregistered product without throwing.
            return _productConfigurations.ContainsKey(product);
        }

        /// <summary>
        /// Gets the product configuration for the specified product
        /// </summary>
        /// <param name="product">The product to get configuration for</param>
        /// <returns>The product configuration</returns>
        /// <exception cref="NotSupportedException">Thrown when the product is not supported</exception>
        private IProductConfiguration GetProductConfiguration(ProductAccess product)
        {
            // This exception reaches callers such as OrchestratorCommandFactory.Create unchanged,
            // so asking for an unsupported product fails the whole command build.
            if (!_productConfigurations.TryGetValue(product, out var config))
            {
                throw new NotSupportedException($"No configuration registered for product: {product}");
            }

            return config;
        }
    }
}
