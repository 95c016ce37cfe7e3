using MELVINIX.Common.Enums;
using MELVINIX.Orchestrator.Core.Models;

namespace MELVINIX.Orchestrator.Core.Installation
{
    /// <summary>
    /// Interface for checking product installation status.
    /// </summary>
    public interface IInstallationChecker
    {
        /// <summary>
        /// Gets the ProductAccess type this checker is responsible for.
        /// </summary>
        ProductAccess ProductAccess { get; }

        /// <summary>
        /// Gets the current installation status for the product.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Current installation status including version and installation state</returns>
        Task<InstallationStatus> GetInstallationStatusAsync(CancellationToken cancellationToken = default);
    }
}
