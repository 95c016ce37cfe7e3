using MELVINIX.ThreatProtection.Enums;

namespace MELVINIX.ThreatProtection.Model;

/// <summary>
/// Set once at initialization; EndedAt is null while the scan has not ended, so any duration must
/// handle a missing end.
/// </summary>
public class ScanHistoryRecord
{
    /// <summary>
    /// Gets a unique identifier for the scan.
    /// </summary>
    public string ScanId { get; init; }

    /// <summary>
    /// Gets a type that indicates whether the scan was started from UI or task.
    /// </summary>
    public ScanType Origin { get; init; }

    /// <summary>
    /// Gets the scan level.
    /// </summary>
    public ScanKind Kind { get; init; }

    /// <summary>
    /// Gets the date and time at which the scan was started.
    /// </summary>
    public DateTime StartedAt { get; init; }

    /// <summary>
    /// Gets the date and time at which the scan ended; otherwise null.
    /// </summary>
    public DateTime? EndedAt { get; init; }

    /// <summary>
    /// Gets the state at which the scan currently is.
    /// </summary>
    public ScanHistoryStatus Status { get; init; }

    /// <summary>
    /// Gets the number of files and folders actually scanned.
    /// </summary>
    public int ScannedCount { get; init; }

    /// <summary>
    /// Gets the number of detections raised while the scan was running.
    /// </summary>
    public int DetectionCount { get; init; }

    /// <summary>
    /// No initializer sets this, so it is null unless the creator supplies a scope.
    /// </summary>
    public ScanScopeInfo ScanScope { get; init; }
}
