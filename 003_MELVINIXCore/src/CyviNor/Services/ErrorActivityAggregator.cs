/*
 * Buffers threat-protection agent error records and reports them in groups to the log and to
 * telemetry. Record adds to a list under a lock. When 1000 records are buffered it reports them on
 * the caller's thread and restarts the hourly timer. The timer reports whatever has been collected
 * once an hour, and Dispose makes one last report. Each report swaps out the list under the lock
 * and does the grouping and telemetry calls outside it, so recorders are not blocked. Records are
 * grouped by source, target kind, outcome and error text.
 */
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.ThreatProtection.Activities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UILib.Utils;

namespace CyviNor.Services;

public sealed class ErrorActivityAggregator : IDisposable
{
    private static readonly TimeSpan FlushInterval = TimeSpan.FromHours(1);
    private const int FlushThreshold = 1000;
    private const int MaxRecentLogsLength = 10 * 1024;
    /// <summary>
    /// Cap cuts text over 10240 characters to its first 10240 and appends this 15-character marker.
    /// For example, 15000 characters become 10255.
    /// </summary>
    private const string RecentLogsTruncationMarker = "... (truncated)";

    private readonly ILogger _logger;
    private readonly ITelemetryService _telemetryService;
    private readonly Timer _timer;
    private readonly object _lock = new();
    /// <summary>
    /// Replaced rather than cleared on each flush, so the old list belongs to the reporter alone.
    /// </summary>
    private List<ErrorActivity> _errors = new();
    private bool _disposed;

    public ErrorActivityAggregator(ILoggerProvider loggerProvider, ITelemetryService telemetryService)
    {
        Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
        Guard.Requires.NotNull(telemetryService, nameof(telemetryService));

        _logger = loggerProvider.CreateLogger(nameof(ErrorActivityAggregator));
        _telemetryService = telemetryService;
        _timer = new Timer(_ => Flush("periodic"), null, FlushInterval, FlushInterval);
    }

    /// <summary>
    /// The flag is set under the lock, so a second Dispose does nothing and Record ignores later
    /// errors. The timer is disposed before the final flush.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        _timer.Dispose();
        Flush("app_exit");
    }

    public void Record(ErrorActivity error)
    {
        // Null records are ignored.
        if (error is null)
        {
            return;
        }

        List<ErrorActivity> snapshot = null;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _errors.Add(error);

            if (_errors.Count >= FlushThreshold)
            {
                snapshot = _errors;
                _errors = new List<ErrorActivity>();
                // Restarts the periodic timer so the next hourly flush comes a full hour after
                // this threshold flush.
                _timer.Change(FlushInterval, FlushInterval);
            }
        }

        if (snapshot is not null)
        {
            // Reported outside the lock on the recording thread; unlike Flush, there is no outer
            // catch here.
            LogGroups(snapshot, "count_threshold");
        }
    }

    private static string Cap(string recentLogs)
    {
        if (recentLogs.Length <= MaxRecentLogsLength)
        {
            return recentLogs;
        }

        return recentLogs[..MaxRecentLogsLength] + RecentLogsTruncationMarker;
    }

    private void Flush(string trigger)
    {
        List<ErrorActivity> snapshot;

        lock (_lock)
        {
            // An empty buffer produces no log entry and no telemetry.
            if (_errors.Count == 0)
            {
                return;
            }

            snapshot = _errors;
            _errors = new List<ErrorActivity>();
        }

        try
        {
            LogGroups(snapshot, trigger);
        }
        catch (Exception e)
        {
            // Only the message is logged, with the snapshot size and the trigger, and the records
            // are not kept.
            _logger.LogError("Flush::Error logging TP agent error groups. Count={count}; Trigger={trigger}; Error={error}", snapshot?.Count, trigger, e.Message);
        }
    }

    private void LogGroups(List<ErrorActivity> errors, string trigger)
    {
        // Null Source and Error values are treated as empty strings, so they fall into the same
        // group.
        var groupedErrors = errors.GroupBy(e => (Source: e.Source ?? string.Empty, TargetKind: e.TargetKind, Outcome: e.ActivityOutcome, Error: e.Error ?? string.Empty));

        foreach (var group in groupedErrors)
        {
            try
            {
                // Counts below 1 count as one occurrence; for example, counts 3, 0 and 2 give 6.
                var totalCount = group.Sum(e => Math.Max(1, e.Count));
                // Takes the first non-empty exception text and the first non-empty recent log
                // list, in record order.
                var exception = group.Select(e => e.Exception).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? string.Empty;
                var recentLogs = group.Select(e => e.RecentLogs).FirstOrDefault(x => x is not null && x.Count > 0) ?? Array.Empty<string>();

                _logger.LogError(
                    "Threat protection agent errors ({Trigger}): Source={Source}, TargetKind={TargetKind}, Outcome={Outcome}, Error={Error}, Count={Count}",
                    trigger,
                    group.Key.Source,
                    group.Key.TargetKind,
                    group.Key.Outcome,
                    group.Key.Error,
                    totalCount);

                // Used both as the message attributes and as the measurement tags.
                var attrs = new List<KeyValuePair<string, string>>
                {
                    new("module", "threat_protection_agent"),
                    new("record_source", group.Key.Source),
                    new("target_kind", group.Key.TargetKind.ToString()),
                    new("outcome", group.Key.Outcome.ToString()),
                    new("occurrence", totalCount.ToString())
                };

                _telemetryService.RecordMessage(
                    $"Threat Protection agent error from {group.Key.Source}",
                    attrs,
                    new List<KeyValuePair<string, object>>
                    {
                        new("error", group.Key.Error),
                        new("exception", exception),
                        new("recent_logs", Cap(string.Join(Environment.NewLine, recentLogs)))
                    },
                    TelemetryLevel.Error,
                    new[] { "tp-agent-error", group.Key.Source, group.Key.TargetKind.ToString(), group.Key.Outcome.ToString() });

                var metric = new Dictionary<string, double>
                {
                    ["tp_agent_error_count"] = totalCount
                };

                // Records the group's total as a count measurement.
                _telemetryService.RecordMultipleMeasurements(
                    "threat_protection.agent_error",
                    metric,
                    TelemetryMeasurementUnit.Count,
                    tagProperties: attrs,
                    operation: "performance"
                );
            }
            catch (Exception exp)
            {
                // A failure in one group is logged and the remaining groups are still reported.
                _logger.LogError("Error while logging TP agent error group. {error}", exp.Message);
            }
        }
    }
}
