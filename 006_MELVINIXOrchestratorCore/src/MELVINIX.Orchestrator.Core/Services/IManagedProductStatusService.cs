using MELVINIX.Common.Enums;
using MELVINIX.Orchestrator.Core.Events;
using MELVINIX.Orchestrator.Core.Models;

namespace MELVINIX.Orchestrator.Core.Services
{
    /// <summary>
    /// Interface for managing and monitoring product statuses.
    /// </summary>
    public interface IManagedProductStatusService : IDisposable
    {
        /// <summary>
        /// Event raised when a product status changes.
        /// </summary>
        event EventHandler<ProductStatusChangedEventArgs>? StatusChanged;

        /// <summary>
        /// Gets the current status for a specific product.
        /// </summary>
        /// <param name="productAccess">Product access type to check</param>
        /// <returns>Current product status</returns>
        ProductStatusInfo GetCurrentStatus(ProductAccess productAccess);

        /// <summary>
        /// Gets the installation status for a specific product.
        /// </summary>
        /// <param name="productAccess">Product access type to check</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Installation status information</returns>
        Task<InstallationStatus> GetInstallationStatusAsync(ProductAccess productAccess, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the status for a specific product.
        /// </summary>
        /// <param name="productAccess">Product access type to update</param>
        /// <param name="status">New status</param>
        /// <param name="exitCode">Exit code if applicable</param>
        /// <param name="errorMessage">Error message if applicable</param>
        /// <param name="action">Related action</param>
        /// <param name="version">Product version</param>
        void UpdateProductStatus(ProductAccess productAccess, InstallationStatusType status,
            InstallerExitCode exitCode = InstallerExitCode.Success, string? errorMessage = null,
            RequestAction? action = null, string? version = null);
    }
}
