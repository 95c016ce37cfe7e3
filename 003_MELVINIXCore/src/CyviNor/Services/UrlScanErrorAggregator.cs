/*
 * Takes UrlScanError records from any thread into a list guarded by a lock. Record, the timer
 * callback and Dispose each swap the whole list for a new one under the lock. The detached list is
 * logged afterwards, so telemetry work never holds the lock. After Dispose, Record drops its
 * input.
 */
using MELVINIX.Common.Enums;
using MELVINIX.Core.Services.Telemetry;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.ThreatProtection.Activities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UILib.Utils;
using VpnSDK.Enums;
using static MELVINIX.Assets.Strings;

namespace CyviNor.Services
{
    /// <summary>
    /// Batches URL scan errors and logs one telemetry event per (status code, status) group.
    /// Partial batches are logged by a periodic hourly timer, when the in-memory buffer
    /// reaches its cap, and in a final flush on dispose.
    /// </summary>
    public sealed class UrlScanErrorAggregator : IDisposable
    {
        private static readonly TimeSpan FlushInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// Adding the 1000th buffered error triggers an immediate flush from within Record.
        /// </summary>
        private const int FlushThreshold = 1000;

        private readonly ILogger _logger;
        private readonly ITelemetryService _telemetryService;
        private readonly TelemetryTagProvider _telemetryTagProvider;
        private readonly Timer _timer;
        private readonly object _lock = new();

        /// <summary>
        /// Replaced on every flush, and only read or swapped while _lock is held.
        /// </summary>
        private List<UrlScanError> _errors = new();
        private bool _disposed;

        public UrlScanErrorAggregator(ILoggerProvider loggerProvider, ITelemetryService telemetryService, TelemetryTagProvider telemetryTagProvider)
        {
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
            Guard.Requires.NotNull(telemetryTagProvider, nameof(telemetryTagProvider));

            _logger = loggerProvider.CreateLogger(nameof(UrlScanErrorAggregator));
            _telemetryService = telemetryService;
            _telemetryTagProvider = telemetryTagProvider;

            // Periodic timer fires unconditionally — an idle window just finds an empty buffer.
            _timer = new Timer(_ => Flush("periodic"), null, FlushInterval, FlushInterval);
        }

        public void Record(UrlScanError error)
        {
            List<UrlScanError> overflow = null;

            lock (_lock)
            {
                if (_disposed)
                    return;

                _errors.Add(error);

                if (_errors.Count >= FlushThreshold)
                {
                    overflow = _errors;
                    _errors = new List<UrlScanError>();
                    // Restarts the timer, so the next periodic flush comes a full interval after
                    // this one. Example: a threshold flush 40 minutes in moves the next periodic
                    // flush to 1 hour 40 minutes.
                    _timer.Change(FlushInterval, FlushInterval);
                }
            }

            // Log outside the lock
            if (overflow is not null)
                LogGroups(overflow, "count_threshold");
        }

        /// <summary>
        /// Setting the flag under the lock makes later Record calls return and a repeated Dispose
        /// do nothing. The timer is then stopped and the remaining errors flushed once.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;

                _disposed = true;
            }

            _timer.Dispose();
            Flush("app_exit");
        }

        // Shared flush used by both the periodic timer and app exit.
        private void Flush(string trigger)
        {
            List<UrlScanError> errors;

            lock (_lock)
            {
                // An empty buffer produces no telemetry event.
                if (_errors.Count == 0)
                    return;

                errors = _errors;
                _errors = new List<UrlScanError>();
            }

            try
            {
                LogGroups(errors, trigger);
            }
            catch (Exception e)
            {
                _logger.LogError("Flush::Error logging the Url Scan error groups. Count={count}; Trigger={trigger}; Error={error}", errors?.Count, trigger, e.Message);
            }
        }

        // One telemetry event per (StatusCode, Status) group.
        private void LogGroups(List<UrlScanError> errors, string trigger)
        {
            // Fetched once per batch, with a Disconnected status, and shared by every group.
            var telemetryProperties = _telemetryTagProvider.GetVpnConnectionTagProperties(ConnectionStatus.Disconnected);

            // Example: errors (404,"x"), (404,"x"), (500,"y") form two groups with counts 2 and 1.
            var groups = errors.GroupBy(e => (e.StatusCode, e.Status));

            foreach (var group in groups)
            {
                // Per-group handling means one failing event does not stop the remaining groups.
                try
                {
                    int statusCodeCount = group.Count();
                    _logger.LogError("Url scan errors ({Trigger}): StatusCode={StatusCode}, Status={Status}, Count={Count}",
                        trigger, group.Key.StatusCode, group.Key.Status, statusCodeCount);

                    var keyValuePairs = new List<KeyValuePair<string, string>>
                    {
                        new("record_source", ThreatProtectionAgentProcessName),
                        new("error_type", group.Key.StatusCode.ToString()),
                        new("error_detail", group.Key.Status)
                    };

                    // A null or empty tag list adds nothing.
                    if (telemetryProperties?.Count > 0)
                        keyValuePairs.AddRange(telemetryProperties);

                    _telemetryService.RecordMultipleMeasurements("threat_protection.url_scan_error", new Dictionary<string, double>()
                    {
                        { "count", statusCodeCount },
                    }, TelemetryMeasurementUnit.Count, keyValuePairs);
                }
                catch (Exception e)
                {
                    _logger.LogError("Error while logging the Url scan error group. {error}", e.Message);
                }
            }
        }
    }
}
