/*
 * Reports whether the web protection product is installed. It looks up the configured service name
 * and uses the base class to confirm the service exists and is not marked for deletion. It then
 * reads the service's executable to get a file version and an install directory. Failures become a
 * status rather than an exception: a thrown error becomes a not-installed result carrying the
 * message, and detail lookups that fail fall back to the text "Unknown".
 */
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Orchestrator.Core.Installation;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Product;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELVINIX.Orchestrator.Core.Installation
{
    /// <summary>
    /// Installation checker for Threat Protection product.
    /// </summary>
    public class WebProtectionInstallationChecker : BaseInstallationChecker
    {
        private readonly IProductConfigurationProvider _productConfig;

        public WebProtectionInstallationChecker(
            ILoggerProvider loggerProvider,
            IProductConfigurationProvider productConfigProvider) : base(loggerProvider)
        {
            _productConfig = productConfigProvider ?? throw new ArgumentNullException(nameof(productConfigProvider));
        }

        /// <summary>
        /// Gets the product access this checker is responsible for.
        /// </summary>
        public override ProductAccess ProductAccess => ProductAccess.WebProtection;

        /// <inheritdoc/>
        public override async Task<InstallationStatus> GetInstallationStatusAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // If the provider throws here (ProductConfigurationProvider does for an
                // unregistered product), the catch below turns that into a not-installed status.
                var serviceName = _productConfig.GetServiceDisplayName(ProductAccess.WebProtection);
                Logger.LogDebug("Checking if {ServiceName} is installed", serviceName);

                var serviceExists = await ServiceExistsAsync(serviceName, cancellationToken).ConfigureAwait(false);

                if (serviceExists)
                {
                    // Neither value is null here because GetServiceDetailsAsync substitutes
                    // "Unknown", which keeps CreateInstalled from throwing on a missing version or
                    // path.
                    var (version, path) = await GetServiceDetailsAsync(serviceName, cancellationToken).ConfigureAwait(false);

                    Logger.LogInformation("{ServiceName} found - Threat Protection is installed (Version: {Version}, Path: {Path})",
                        serviceName, version ?? "Unknown", path ?? "Unknown");

                    return InstallationStatus.CreateInstalled(version, path);
                }

                Logger.LogInformation("{ServiceName} not found - Web protection is not installed", serviceName);
                return InstallationStatus.CreateNotInstalled();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Error checking Web protection installation status");
                // A cancelled token can also end here, because the exception from an awaited
                // Task.Run that was cancelled before starting is caught like any other error.
                return InstallationStatus.CreateNotInstalled( $"Check failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets service version and path information.
        /// </summary>
        private async Task<(string? Version, string? Path)> GetServiceDetailsAsync(string serviceName, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var imagePath = WindowsServiceHelper.GetServiceImagePath(serviceName);

                    // A missing image path yields "Unknown" for both values without touching the
                    // file system.
                    if (string.IsNullOrWhiteSpace(imagePath))
                    {
                        return ("Unknown", "Unknown");
                    }

                    var version = FileSystemHelper.GetFileVersion(imagePath);
                    var directory = FileSystemHelper.GetDirectoryName(imagePath);

                    // Each helper result is replaced on its own, so the version can be known while
                    // the directory is "Unknown", or the other way round.
                    return (version ?? "Unknown", directory ?? "Unknown");
                }
                catch (Exception ex)
                {   
                    Logger.LogDebug(ex, "Error getting service details for {ServiceName}", serviceName);
                    return ("Unknown", "Unknown");
                }
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}
