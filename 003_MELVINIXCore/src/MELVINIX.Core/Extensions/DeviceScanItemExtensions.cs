/*
 * Converts threat-protection records into DeviceScanItem rows and report items. Scan history
 * records and live ScanActivity progress become device-scan rows whose status decides whether a
 * report is offered. FileQuarantine, FileMalware, AtcDetection, Exploit and Ransomware events
 * become finished single-file rows with both counts at one and HasReport set.
 * ToActiveProtectionReportItem turns such a row into a report item, checking quarantine state and
 * exclusions through CanAddAsSafe to decide whether the file may be added as safe.
 */
using System.IO;
using MELVINIX.Core.Model;
using MELVINIX.Core.Modules.ThreatProtection.Models;
using MELVINIX.ThreatProtection;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Model;
using CyviNor.Helpers;
using Microsoft.Extensions.Logging;
using ScanType = MELVINIX.Core.Modules.ThreatProtection.Models.ScanType;

namespace MELVINIX.Core.Extensions;

/// <summary>
/// Maps the Agent's wire model into the GUI's UI models.
/// </summary>
public static class DeviceScanItemExtensions
{
    /// <summary>
    /// Stopped, Completed, Failed and Skipped map to their namesakes; every other ScanStatus value
    /// falls through to Running.
    /// </summary>
    public static ScanHistoryStatus ToHistoryStatus(this ScanStatus status) => status switch
    {
        ScanStatus.Stopped => ScanHistoryStatus.Stopped,
        ScanStatus.Completed => ScanHistoryStatus.Completed,
        ScanStatus.Failed => ScanHistoryStatus.Failed,
        ScanStatus.Skipped => ScanHistoryStatus.Skipped,
        _ => ScanHistoryStatus.Running
    };

    /// <summary>
    /// Only Running and Skipped have no report; a Stopped or Failed scan still offers one.
    /// </summary>
    public static bool SupportsReport(this ScanHistoryStatus status)
        => status != ScanHistoryStatus.Running && status != ScanHistoryStatus.Skipped;

    public static DeviceScanItem ToDeviceScanItem(this ScanHistoryRecord record)
    {
        // Only a Scheduled origin gives a Scheduled tag; any other origin value is tagged Manual.
        var originTag = record.Origin == MELVINIX.ThreatProtection.Enums.ScanType.Scheduled
            ? new DeviceScanTag(ScanType.Scheduled, null)
            : new DeviceScanTag(ScanType.Manual, null);

        // Custom scans get one Folder tag per path, labelled by its last segment: paths
        // C:\Data\Docs and D:\Music give tags Docs and Music, and a path ending in a separator
        // gives an empty label. A null or empty path list gives one unlabelled Folder tag. Any
        // kind other than Full or Custom is tagged Quick.
        DeviceScanTag[] scopeTags = record.Kind switch
        {
            ScanKind.Full => [new DeviceScanTag(ScanType.Full, null)],
            ScanKind.Custom => record.ScanScope?.Paths is { Length: > 0 } paths
                ? paths.Select(p => new DeviceScanTag(ScanType.Folder, Path.GetFileName(p))).ToArray()
                : [new DeviceScanTag(ScanType.Folder, null)],
            _ => [new DeviceScanTag(ScanType.Quick, null)]
        };

        // The origin tag always comes first, followed by the scope tags. ScanId fills both
        // UniqueId and AgentScanId, and the record's DetectionCount becomes BlockedCount.
        return new DeviceScanItem
        {
            UniqueId = record.ScanId,
            AgentScanId = record.ScanId,
            TitleKey = "DeviceScan",
            Timestamp = record.StartedAt,
            EndTimestamp = record.EndedAt,
            ScanType = DeviceScanType.DeviceScan,
            Tags = [originTag, ..scopeTags],
            HasReport = record.Status.SupportsReport(),
            ScannedCount = record.ScannedCount,
            BlockedCount = record.DetectionCount,
            Status = record.Status
        };
    }

    /// <summary>
    /// startTime, when given, replaces the progress timestamp as the start; EndTimestamp is always
    /// this progress event's timestamp.
    /// </summary>
    public static DeviceScanItem ToDeviceScanItem(this ScanActivity progress, DateTime? startTime)
    {
        var status = progress.Status.ToHistoryStatus();
        return new DeviceScanItem
        {
            UniqueId = string.IsNullOrEmpty(progress.ScanId) ? Guid.NewGuid().ToString() : progress.ScanId,
            AgentScanId = progress.ScanId,
            TitleKey = "DeviceScan",
            Timestamp = startTime ?? progress.Timestamp,
            EndTimestamp = progress.Timestamp,
            ScanType = DeviceScanType.DeviceScan,
            BlockedCount = progress.DetectedCount,
            ScannedCount = progress.ScannedCount,
            Status = status,
            HasReport = status.SupportsReport(),
            IsAgentUnavailableFailure = progress.Status == ScanStatus.Failed
        };
    }

    /// <summary>
    /// An Active Protection quarantine is a finished, point-in-time
    /// event, never an in-flight scan.
    /// </summary>
    public static DeviceScanItem? ToDeviceScanItem(this FileQuarantine quarantine)
    {
        if (quarantine is null) return null;

        // A null Source becomes an empty string, so the tag label is empty while ProcessPath stays
        // null.
        var fileName = Path.GetFileName(quarantine.Source ?? string.Empty);
        // UniqueId is the quarantine Id, not a ReportId, because CanAddAsSafe looks this value up
        // among the quarantined files.
        return new DeviceScanItem
        {
            UniqueId = quarantine.Id,
            ReportId = quarantine.ReportId,
            TitleKey = "ActiveProtectionScan",
            Timestamp = quarantine.Timestamp,
            ScanType = DeviceScanType.ActiveProtectionScan,
            Action = ThreatAction.Quarantine,
            Tags = [new DeviceScanTag(ScanType.File, fileName)],
            BlockedCount = 1,
            ScannedCount = 1,
            HasReport = true,
            IsInProgress = false,
            ProcessPath = quarantine.Source,
            FileHash = quarantine.Sha256Hash
        };
    }

    // Terminal events use their ReportId as UniqueId when present,
    // falling back to the event's own id.
    public static DeviceScanItem? ToDeviceScanItem(this FileMalware malware)
    {
        if (malware is null) return null;

        var fileName = Path.GetFileName(malware.Source ?? string.Empty);
        var uniqueId = !string.IsNullOrEmpty(malware.ReportId) ? malware.ReportId : malware.UniqueId;
        // Action is copied from the event, whereas the AtcDetection, Exploit and Ransomware
        // mappings fix it to BlockFile.
        return new DeviceScanItem
        {
            UniqueId = uniqueId,
            ReportId = malware.ReportId,
            TitleKey = "ActiveProtectionScan",
            Timestamp = malware.Timestamp,
            ScanType = DeviceScanType.ActiveProtectionScan,
            Action = malware.Action,
            Tags = [new DeviceScanTag(ScanType.File, fileName)],
            BlockedCount = 1,
            ScannedCount = 1,
            HasReport = true,
            IsInProgress = false,
            ProcessPath = malware.Source,
            FileHash = malware.Sha256Hash
        };
    }

    /// <summary>
    /// Same shape as the other detection mappings, but the file comes from ProcessPath and the
    /// command line is carried over to the row.
    /// </summary>
    public static DeviceScanItem? ToDeviceScanItem(this AtcDetection detection)
    {
        if (detection is null) return null;

        var fileName = Path.GetFileName(detection.ProcessPath ?? string.Empty);
        // A null or empty ReportId falls back to the detection's own UniqueId.
        var uniqueId = !string.IsNullOrEmpty(detection.ReportId) ? detection.ReportId : detection.UniqueId;
        return new DeviceScanItem
        {
            UniqueId = uniqueId,
            ReportId = detection.ReportId,
            TitleKey = "AdvancedActiveProtection",
            Timestamp = detection.Timestamp,
            ScanType = DeviceScanType.AdvancedActiveProtection,
            Action = ThreatAction.BlockFile,
            Tags = [new DeviceScanTag(ScanType.File, fileName)],
            BlockedCount = 1,
            ScannedCount = 1,
            HasReport = true,
            IsInProgress = false,
            ProcessPath = detection.ProcessPath,
            FileHash = detection.Sha256Hash,
            CommandLine = detection.CommandLine
        };
    }
    /// <summary>
    /// Mirrors the AtcDetection mapping, including the BlockFile action and the command line, but
    /// with the AntiExploit title and type.
    /// </summary>
    public static DeviceScanItem? ToDeviceScanItem(this Exploit detection)
    {
        if (detection is null) return null;

        var fileName = Path.GetFileName(detection.ProcessPath ?? string.Empty);
        var uniqueId = !string.IsNullOrEmpty(detection.ReportId) ? detection.ReportId : detection.UniqueId;
        return new DeviceScanItem
        {
            UniqueId = uniqueId,
            ReportId = detection.ReportId,
            TitleKey = "AntiExploit",
            Timestamp = detection.Timestamp,
            ScanType = DeviceScanType.AntiExploit,
            Action = ThreatAction.BlockFile,
            Tags = [new DeviceScanTag(ScanType.File, fileName)],
            BlockedCount = 1,
            ScannedCount = 1,
            HasReport = true,
            IsInProgress = false,
            ProcessPath = detection.ProcessPath,
            CommandLine = detection.CommandLine,
            FileHash = detection.Sha256Hash
        };
    }

    /// <summary>
    /// logger may be null, in which case the warning about several backup groups is silently
    /// skipped.
    /// </summary>
    public static DeviceScanItem? ToDeviceScanItem(this Ransomware detection, ILogger? logger)
    {
        if (detection is null) return null;

        var fileName = Path.GetFileName(detection.ProcessPath ?? string.Empty);
        var uniqueId = !string.IsNullOrEmpty(detection.ReportId) ? detection.ReportId : detection.UniqueId;

        // One incident can span several backup groups; only the first
        // group is used, so a warning is logged whenever more than one
        // group is present.
        var impactedPaths = detection.BackedUpFiles?
            .Where(f => !string.IsNullOrEmpty(f?.FilePath))
            .Select(f => f.FilePath)
            .ToArray() ?? [];

        // As with impactedPaths, null entries are skipped, and null or empty group ids are
        // dropped. Duplicates are removed in first-seen order, so entries with groups g1, g1 and
        // g2 give [g1, g2].
        var backupGroupIds = detection.BackedUpFiles?
            .Select(f => f?.GroupId)
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct()
            .ToArray() ?? [];

        // Null when no group id is present; with [g1, g2] the row keeps g1.
        var backupGroupId = backupGroupIds.FirstOrDefault();

        if (backupGroupIds.Length > 1)
            logger?.LogWarning(
                "Anti-Ransomware detection {ReportId} spans {GroupCount} backup groups [{GroupIds}]; restore only covers {RestoredGroupId}.",
                detection.ReportId, backupGroupIds.Length, string.Join(",", backupGroupIds), backupGroupId);

        return new DeviceScanItem
        {
            UniqueId = uniqueId,
            ReportId = detection.ReportId,
            TitleKey = "AntiRansomware",
            Timestamp = detection.Timestamp,
            ScanType = DeviceScanType.AntiRansomware,
            Action = ThreatAction.BlockFile,
            Tags = [new DeviceScanTag(ScanType.File, fileName)],
            BlockedCount = 1,
            ScannedCount = 1,
            HasReport = true,
            IsInProgress = false,
            ProcessPath = detection.ProcessPath,
            FileHash = detection.Sha256Hash,
            FilesImpacted = impactedPaths,
            BackupGroupId = backupGroupId
        };
    }

    // Builds the report item for an Active Protection event from the
    // event itself.
    public static DeviceScanReportItem ToActiveProtectionReportItem(
        this DeviceScanItem scan,
        ICollection<ExclusionItemEx> exclusions,
        ICollection<FileQuarantine> quarantinedFiles)
        => new()
        {
            UniqueId = scan.UniqueId,
            ReportId = scan.ReportId,
            FileHash = scan.FileHash,
            Path = scan.ProcessPath,
            Timestamp = scan.Timestamp,
            Action = scan.Action,
            Threats = [],
            CanAdd = CanAddAsSafe(scan, exclusions, quarantinedFiles),
        };

    /// <summary>
    /// True when the threat can still be added as safe: a quarantined file
    /// must still be in quarantine, and its path must be local and not
    /// already excluded.
    /// </summary>
    private static bool CanAddAsSafe(DeviceScanItem threat, ICollection<ExclusionItemEx> exclusions,
        ICollection<FileQuarantine> quarantinedFiles)
    {
        // Quarantine ids match the row's UniqueId regardless of case. Only rows with the
        // Quarantine action are checked here, and with an empty quarantine list every such row is
        // refused.
        if (threat.Action == ThreatAction.Quarantine &&
            !quarantinedFiles.Any(quarantine => quarantine.Id.Equals(threat.UniqueId, StringComparison.InvariantCultureIgnoreCase)))
            return false;

        // Both checks use the row's ProcessPath; the exclusion check also receives the hash. A
        // network path or a matching exclusion blocks adding the file as safe.
        return !ExclusionHelper.IsNetworkPath(threat.ProcessPath) &&
               !ExclusionHelper.IsExcluded(threat.ProcessPath, threat.FileHash, exclusions);
    }
}
