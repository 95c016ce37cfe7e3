/*
 * Runs the side effects behind error buttons: opening the support page in the browser and starting
 * the threat-protection Windows service, with an optional stop first. Both methods log failures
 * and never throw to the caller; StartServiceAsync reports the outcome as a bool instead.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using Microsoft.Extensions.Logging;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.ErrorProvider
{
    public class ErrorActionHandler
    {
        /// <summary>
        /// A fixed pause after every start attempt, giving the service time to come up before
        /// callers check on it.
        /// </summary>
        private const int ServiceStartupWaitMs = 8000;

        private readonly ILogger _logger;

        public ErrorActionHandler(ILoggerProvider loggerProvider)
        {
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            _logger = loggerProvider.CreateLogger(nameof(ErrorActionHandler));
        }

        /// <summary>
        /// Contact support action. Opens the support page on external browser.
        /// </summary>
        public void ContactSupport()
        {
            try
            {
                // A launch failure is logged and swallowed, so the button click has no visible
                // error.
                ProcessUtils.LaunchUrl(Strings.SupportCenterURL);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error when trying to reach support url " + Strings.SupportCenterURL);
            }
        }
        public async Task<bool> StartServiceAsync(bool shouldStopBeforeStarting = false)
        {
            try
            {
                // Runs on the thread pool so the blocking stop and start calls do not hold up the
                // calling thread.
                var result = await Task.Run(async () =>
                {
                    try
                    {
                        if (shouldStopBeforeStarting)
                        {
                            // A failed stop is only logged, and the start below is still
                            // attempted.
                            ServiceHelper.StopService(Strings.ThreatProtectionServiceName, 5);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error while stopping service " + Strings.ThreatProtectionServiceName);
                    }
                    var serviceStartedResult = ServiceHelper.StartService(Strings.ThreatProtectionServiceName, 5);

                    _logger.LogInformation($"On service {Strings.ThreatProtectionServiceName} start we get result {serviceStartedResult}");
                    // The 8-second wait happens whatever the start returned, even when the start
                    // failed.
                    await Task.Delay(ServiceStartupWaitMs);
                    // Only Started and AlreadyRunning count as success; any other status returns
                    // false.
                    return serviceStartedResult == ServiceStatus.AlreadyRunning || serviceStartedResult == ServiceStatus.Started;
                });

                if (!result)
                {
                    _logger.LogError("Failed to restart managed product service");
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any exception from the task, including one thrown by StartService, becomes
                // false.
                _logger.LogError(ex, "Error when starting service " + Strings.ThreatProtectionServiceName);
                return false;
            }
        }
    }
}
