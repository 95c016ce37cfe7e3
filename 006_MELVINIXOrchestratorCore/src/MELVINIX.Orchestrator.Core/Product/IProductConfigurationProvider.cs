using MELVINIX.Common.Enums;

namespace MELVINIX.Orchestrator.Core.Product;


/// <summary>
/// Provides access to product-specific configuration settings
/// </summary>
public interface IProductConfigurationProvider
{
    /// <summary>
    /// Gets the entitlement name for a specific product access type
    /// </summary>
    /// <param name="product">The product access type</param>
    /// <returns>The entitlement name or empty string if not found</returns>
    string GetEntitlementName(ProductAccess product);

    /// <summary>
    /// Gets the download URL for a specific product access type
    /// </summary>
    /// <param name="product">The product access type</param>
    /// <returns>The download URL or empty string if not found</returns>
    string GetDownloadUrl(ProductAccess product);

    /// <summary>
    /// Gets the installation parameters for a specific product access type
    /// </summary>
    /// <param name="product">The product access type</param>
    /// <returns>Dictionary of parameter key-value pairs or empty dictionary if not found</returns>
    Dictionary<string, string> GetInstallationParameters(ProductAccess product);

    /// <summary>
    /// Gets the download cache destination path for a specific product access type
    /// </summary>
    /// <param name="product">The product access type</param>
    /// <returns>The download cache destination path or empty string if not found</returns>
    string GetSourceApplicationCachePath(ProductAccess product);

    /// <summary>
    /// Gets the installation mode for a specific product access type
    /// </summary>
    /// <param name="product">The product access type</param>
    /// <returns>The installation mode or SingleInstance as default</returns>
    InstallationMode GetInstallationMode(ProductAccess product);

    /// <summary>
    /// Gets the service display name for a specific product access type
    /// </summary>
    /// <param name="product">The product access type</param>
    /// <returns>The service display name or empty string if not found</returns>
    string GetServiceDisplayName(ProductAccess product);

    /// <summary>
    /// Gets the application uninstall display name for a specific product access type
    /// </summary>
    /// <param name="product">The product access type</param>
    /// <returns>The application uninstall display name or empty string if not found</returns>
    string GetAppUninstallDisplayName(ProductAccess product);

    /// <summary>
    /// Checks if a product configuration is supported
    /// </summary>
    /// <param name="product">The product access type</param>
    /// <returns>True if the product is supported</returns>
    bool SupportsProduct(ProductAccess product);
}
