using MELVINIX.Common.Enums;
using MELVINIX.Common.Models;

namespace MELVINIX.Orchestrator.Core.Services
{
    /// <summary>
    /// Interface for product operations service.
    /// </summary>
    public interface IManagedProductService : IDisposable
    {
        /// <summary>
        /// Starts user entitlement management which defines product access types thanks to the context
        /// </summary>
        /// <param name="productContexts">Product contexts for entitlement management</param>
        void StartUserEntitlementManagementAsync(IReadOnlyDictionary<ProductAccess, IProductContext>? productContexts = null);

        /// <summary>
        /// Installs a specific product.
        /// </summary>
        /// <param name="productAccess">Product access type to install</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if installation was successful</returns>
        Task<bool> InstallProductAsync(ProductAccess productAccess, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates a specific product.
        /// </summary>
        /// <param name="productAccess">Product access type to update</param>
        /// <param name="updateUrl">URL for the application update</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if update was successful</returns>
        Task<bool> UpdateProductAsync(ProductAccess productAccess, string updateUrl, CancellationToken cancellationToken = default);

        /// <summary>
        /// Uninstalls a specific product.
        /// </summary>
        /// <param name="productAccess">Product access type to uninstall</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if uninstallation was successful</returns>
        Task<bool> UninstallProductAsync(ProductAccess productAccess, CancellationToken cancellationToken = default);
    }
}
