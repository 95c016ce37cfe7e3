/*
 * Bindable model for one detected item in a scan report, holding the file path, its hash, the
 * threats found and the originating threat object.
 */
using System;
using System.Collections.Generic;
using MELVINIX.Common.Bindings;
using MELVINIX.Core.Model;
using CyviNor.Helpers;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Interfaces;
using MELVINIX.ThreatProtection.Model;

namespace MELVINIX.Core.Modules.ThreatProtection.Models;

public class DeviceScanReportItem : BindableProperty
{
    public DeviceScanReportItem() { }
    public string UniqueId { get; set; }
    public string Path { get; set; }
    public DateTime Timestamp { get; set; }
    public ThreatAction Action { get; set; }
    public ThreatDescriptor[] Threats { get; set; }
    public string? ReportId { get; set; }
    public string? FileHash { get; set; }
    public IThreat SourceThreat { get; set; }

    public bool CanAdd
    {
        get => Get<bool>(nameof(CanAdd), default);
        set => Set(value);
    }

    public void RefreshAllowListState(ICollection<ExclusionItemEx> excludedThreats)
    {
        // Can only clear CanAdd, never set it. Example: CanAdd true with a path or hash that
        // ExclusionHelper reports as excluded becomes false; CanAdd already false stays false
        // regardless of the list.
        this.CanAdd = this.CanAdd && !ExclusionHelper.IsExcluded(this.Path, this.FileHash, excludedThreats);
    }
}
