/*
 * Bindable row model for one entry in the scan history, covering device scans and their reports.
 * Properties backed by Get/Set raise change notifications; plain auto-properties such as Action,
 * ProcessPath or ReportId do not, so bindings do not see later changes to them. Setters of the
 * state properties also re-notify the flags and keys derived from them.
 */
using System;
using System.Collections.Generic;
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using MELVINIX.ThreatProtection.Enums;

namespace MELVINIX.Core.Modules.ThreatProtection.Models;

public class DeviceScanItem : BindableProperty
{
    public ThreatAction Action { get; set; } = ThreatAction.Detect;
    /// <summary>
    /// Both lists start as empty arrays, never null, unless a caller assigns null.
    /// </summary>
    public IReadOnlyList<DeviceScanReportItem> BlockedItems { get; set; } = Array.Empty<DeviceScanReportItem>();
    public IReadOnlyList<string> FilesImpacted { get; set; } = Array.Empty<string>();
    public DeviceScanItem()
    {
        // New items therefore report HasReport as true, although the property's own default is
        // false.
        this.HasReport = true;
    }

    public string UniqueId
    {
        get => Get<string?>(nameof(UniqueId), null);
        set => Set(value);
    }
    public string? AgentScanId
    {
        get => Get<string?>(nameof(AgentScanId), null);
        set => Set(value);
    }
    public string? TitleKey { get; set; }
    public string? ReportId { get; set; }
    public DateTime Timestamp
    {
        get => Get<DateTime>(nameof(Timestamp), default);
        set => Set(value);
    }
    public DateTime? EndTimestamp
    {
        get => Get<DateTime?>(nameof(EndTimestamp), null);
        set => Set(value);
    }

    public DeviceScanType ScanType { get; set; }

    public ScanType Kind { get; set; }

    public IReadOnlyList<DeviceScanTag> Tags
    {
        // An unset or null-assigned Tags reads back as an empty array.
        get => Get<IReadOnlyList<DeviceScanTag>>(nameof(Tags), null!) ?? Array.Empty<DeviceScanTag>();
        set => Set(value);
    }

    public int BlockedCount
    {
        get => Get<int>(nameof(BlockedCount), 0);
        set => Set(value);
    }

    public int ScannedCount
    {
        get => Get<int>(nameof(ScannedCount), 0);
        set => Set(value);
    }

    public bool HasReport
    {
        get => Get<bool>(nameof(HasReport), default);
        set => Set(value);
    }

    public bool IsInProgress
    {
        get => Get<bool>(nameof(IsInProgress), default);
        set
        {
            // Both setters re-notify the derived manual/scheduled flags, because those flags read
            // IsInProgress and InProgressType together.
            Set(value);
            RaisePropertyChanged(nameof(IsManualInProgress));
            RaisePropertyChanged(nameof(IsScheduledInProgress));
        }
    }

    public MELVINIX.ThreatProtection.Enums.ScanType InProgressType
    {
        get => Get<MELVINIX.ThreatProtection.Enums.ScanType>(nameof(InProgressType), default);
        set
        {
            Set(value);
            RaisePropertyChanged(nameof(IsManualInProgress));
            RaisePropertyChanged(nameof(IsScheduledInProgress));
        }
    }
    /// <summary>
    /// Example: IsInProgress true with InProgressType Scheduled makes only IsScheduledInProgress
    /// true; when IsInProgress is false, both flags are false.
    /// </summary>
    public bool IsManualInProgress => IsInProgress && InProgressType == MELVINIX.ThreatProtection.Enums.ScanType.Manual;
    public bool IsScheduledInProgress => IsInProgress && InProgressType == MELVINIX.ThreatProtection.Enums.ScanType.Scheduled;

    public string? ProcessPath { get; set; }
    public string? FileHash { get; set; }

    public string? CommandLine { get; set; }

    public string? BackupGroupId { get; set; }

    /// <summary>Indicates the item represents a manual/scheduled full or quick scan.</summary>
    public bool IsDetailReport => ScanType is DeviceScanType.DeviceScan;

    public ScanHistoryStatus Status
    {
        get => Get<ScanHistoryStatus>(nameof(Status), ScanHistoryStatus.Running);
        // StatusTextKey is re-notified only when Set reports a change. Unset items read as
        // Running. Only Running maps through a Strings key name; the other statuses map to literal
        // key strings.
        set { if (Set(value)) RaisePropertyChanged(nameof(StatusTextKey)); }
    }

    public bool IsAgentUnavailableFailure { get; set; }

    /// <summary>Localization key for the status label rendered on the full-scan card.</summary>
    public string StatusTextKey => Status switch
    {
        ScanHistoryStatus.Running => nameof(Strings.Running),
        ScanHistoryStatus.Completed => "Completed",
        ScanHistoryStatus.Stopped => "Cancelled",
        ScanHistoryStatus.Failed => "Failed",
        ScanHistoryStatus.Skipped => "Skipped",
        _ => "Unknown",
    };

}
