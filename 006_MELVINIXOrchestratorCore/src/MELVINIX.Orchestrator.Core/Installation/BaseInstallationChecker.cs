using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Orchestrator.Core.Installation;
using MELVINIX.Orchestrator.Core.Models;
using Microsoft.Extensions.Logging;
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace MELVINIX.Orchestrator.Core.Installation
{
    /// <summary>
    /// Base class for product installation checkers that provides common functionality
    /// for checking service-based products.
    /// </summary>
    public abstract class BaseInstallationChecker : IInstallationChecker
    {
        protected ILogger Logger { get; }

        /// <summary>
        /// Gets the product access this checker is responsible for.
        /// </summary>
        public abstract ProductAccess ProductAccess { get; }

        protected BaseInstallationChecker(ILoggerProvider loggerProvider)
        {
            if (loggerProvider == null) throw new ArgumentNullException(nameof(loggerProvider));
            // The logger category is the concrete subclass name, so each checker logs under its
            // own type.
            Logger = loggerProvider.CreateLogger(GetType().Name);
        }

        /// <inheritdoc/>
        public abstract Task<InstallationStatus> GetInstallationStatusAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Checks if a Windows service exists on the system.
        /// </summary>
        /// <param name="serviceName">Name of the service to check</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if service exists, false otherwise</returns>
        protected async Task<bool> ServiceExistsAsync(string serviceName, CancellationToken cancellationToken = default)
        {
            // A null or empty name returns false without creating a ServiceController.
            if (string.IsNullOrEmpty(serviceName))
            {
                return false;
            }

            // ServiceController queries block, so the check runs on the thread pool; a token that
            // is already cancelled cancels the task before the delegate starts.
            return await Task.Run(() =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using var sc = new ServiceController(serviceName);
                    // Reading Status forces the lookup; for a missing service this throws
                    // InvalidOperationException, which is caught below.
                    var status = sc.Status;
                    Logger.LogDebug("Service {ServiceName} found with status: {Status}", serviceName, status);
                    // A service that is still registered but marked for deletion counts as absent.
                    var isMarkedForDeletion = RegistryHelper.IsServiceMarkedForDeletion(sc.ServiceName);
                    return !isMarkedForDeletion;
                }
                catch (InvalidOperationException)
                {
                    // Service doesn't exist
                    return false;
                }
                catch (Exception ex)
                {
                    // Any other error, including cancellation raised inside the delegate, is
                    // logged at debug level and reported as not existing.
                    Logger.LogDebug(ex, "Error checking service {ServiceName}", serviceName);
                    return false;
                }
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}
