/*
 * Holds the ILogger used for activity logging. It starts as the no-op NullLogger, so logging calls
 * succeed before SetLogger swaps in a real logger.
 */
using MELVINIX.Telemetry.ActivityLogger;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MELVINIXMailerService
{
    public class ActivityLoggerManagement : IActivityLoggerManagement
    {
        public ILogger logger;

        public ActivityLoggerManagement()
        {
            logger = NullLogger.Instance;

        }
        public void SetLogger(ILogger _logger)
        {
            logger =    _logger;
        }
    }
}
