using MELVINIX.Core.Enums;
using System;
using System.ServiceProcess;

namespace MELVINIX.Core.Common.Helpers
{
    public static class ServiceHelper
    {
        /// <summary>
        /// Stops a Windows service, if running, and waits for it to stop completely.
        /// </summary>
        /// <param name="serviceName">The name of the service to stop.</param>
        /// <param name="timeoutSeconds">Maximum time to wait for the service to stop (in seconds). Default is 5 seconds.</param>
        public static ServiceStopResult StopService(string serviceName, int timeoutSeconds = 5)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
                throw new ArgumentException("Service name cannot be null or empty.", nameof(serviceName));

            // Reading Status throws InvalidOperationException if no service with this name exists.
            using var sc = new ServiceController(serviceName);

            // Already stopped
            if (sc.Status == ServiceControllerStatus.Stopped)
                return ServiceStopResult.AlreadyStopped;

            // If stopping, just wait for it to finish
            if (sc.Status == ServiceControllerStatus.StopPending)
            {
                // If the service does not reach Stopped within the timeout, WaitForStatus throws
                // TimeoutException rather than returning.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutSeconds));
                return ServiceStopResult.Stopped;
            }

            // Otherwise, stop it if it's running or paused
            sc.Stop();
            // A paused service is stopped here as well. Stopped is returned only after the wait
            // succeeds.
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutSeconds));
            return ServiceStopResult.Stopped;
        }
    }
}
