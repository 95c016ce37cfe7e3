using MELVINIX.Common.Enums;

namespace MELVINIX.Orchestrator.Core.Product;

/// <summary>
/// Product configuration interface providing access to product-specific settings and configuration
/// </summary>
public interface IProductConfiguration
{
    /// <summary>
    /// Gets the current product access type this configuration represents
    /// </summary>
    ProductAccess ProductAccess { get; }

    /// <summary>
    /// Gets the entitlement name required for this product
    /// </summary>
    /// <returns>The entitlement name string</returns>
    string GetEntitlementName();

    /// <summary>
    /// Gets the download URL for the product installer
    /// </summary>
    /// <returns>The download URL string</returns>
    string GetDownloadUrl();

    /// <summary>
    /// Gets the download cache destination path for a specific product access type
    /// </summary>
    /// <param name="product">The product access type</param>
    /// <returns>The download cache destination path or empty string if not configured</returns>
    string GetSourceApplicationCachePath(ProductAccess product);

    /// <summary>
    /// Gets the installation mode (SingleInstance, SideBySide, or CrossDestructive) for a specific product access type
    /// </summary>
    /// <param name="product">The product access type</param>
    /// <returns>The installation mode or SingleInstance as default</returns>
    InstallationMode GetInstallationMode(ProductAccess product);

    /// <summary>
    /// Gets the installation parameters for this product
    /// </summary>
    /// <returns>Dictionary of parameter key-value pairs or empty dictionary if not found</returns>
    Dictionary<string, string> GetInstallationParameters();

    /// <summary>
    /// Gets the service display name for this product
    /// </summary>
    /// <returns>The service display name or empty string if not found</returns>
    string GetServiceDisplayName();

    /// <summary>
    /// Gets the application uninstall display name for this product
    /// </summary>
    /// <returns>The application uninstall display name or empty string if not found</returns>
    string GetAppUninstallDisplayName();
}
