using MELVINIX.Core.Extensions;
using MELVINIX.Core.Model;
using MELVINIX.Core.Modules.ThreatProtection.Models;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Model;
using Tpservices;
using Xunit;
using ScanType = MELVINIX.Core.Modules.ThreatProtection.Models.ScanType;

namespace MELVINIX.Tests.ThreatProtectionUI;

// How the agent's scan history, scan progress and detections become rows of the device protection history.
public class DeviceScanItemExtensionsTests
{
    [Theory]
    [InlineData(ScanStatus.InProgress, ScanHistoryStatus.Running, false)]
    [InlineData(ScanStatus.Completed, ScanHistoryStatus.Completed, true)]
    [InlineData(ScanStatus.Stopped, ScanHistoryStatus.Stopped, true)]
    [InlineData(ScanStatus.Failed, ScanHistoryStatus.Failed, true)]
    [InlineData(ScanStatus.Skipped, ScanHistoryStatus.Skipped, false)]
    public void ScanStatus_MapsToAHistoryStatusThatHasAReportOnlyOnceTheScanRan(ScanStatus status, ScanHistoryStatus expected, bool hasReport)
    {
        ScanHistoryStatus historyStatus = status.ToHistoryStatus();

        Assert.Equal(expected, historyStatus);
        Assert.Equal(hasReport, historyStatus.SupportsReport());
    }

    [Fact]
    public void ScheduledFolderScan_IsTaggedScheduledAndWithEachFolderName()
    {
        var record = new ScanHistoryRecord
        {
            ScanId = "scan-7",
            Origin = MELVINIX.ThreatProtection.Enums.ScanType.Scheduled,
            Kind = ScanKind.Custom,
            StartedAt = new DateTime(2025, 3, 1, 10, 0, 0),
            EndedAt = new DateTime(2025, 3, 1, 10, 5, 0),
            Status = ScanHistoryStatus.Completed,
            ScannedCount = 120,
            DetectionCount = 2,
            ScanScope = new ScanScopeInfo { Paths = new[] { Path.Combine("data", "Documents"), Path.Combine("data", "Downloads") } }
        };

        DeviceScanItem item = record.ToDeviceScanItem();

        Assert.Equal("scan-7", item.AgentScanId);
        Assert.Equal(DeviceScanType.DeviceScan, item.ScanType);
        Assert.Equal(new[] { ScanType.Scheduled, ScanType.Folder, ScanType.Folder }, item.Tags.Select(tag => tag.Type));
        Assert.Equal(new[] { "Documents", "Downloads" }, item.Tags.Skip(1).Select(tag => tag.LabelText));
        Assert.Equal((120, 2), (item.ScannedCount, item.BlockedCount));
        Assert.True(item.HasReport);
        Assert.True(item.IsDetailReport);
    }

    [Fact]
    public void ManualScanWithoutPaths_IsTaggedManualAndByItsKind()
    {
        var record = new ScanHistoryRecord { ScanId = "scan-8", Origin = MELVINIX.ThreatProtection.Enums.ScanType.Manual, Kind = ScanKind.Full, Status = ScanHistoryStatus.Running };

        DeviceScanItem item = record.ToDeviceScanItem();

        Assert.Equal(new[] { ScanType.Manual, ScanType.Full }, item.Tags.Select(tag => tag.Type));
        Assert.False(item.HasReport);
    }

    [Fact]
    public void ScanThatCouldNotFinish_IsAFailedRowThatBlamesTheAgent()
    {
        ScanActivity failed = ScanActivity.CreateFailed("scan-9", MELVINIX.ThreatProtection.Enums.ScanType.Manual, 40, 1);
        var startedAt = new DateTime(2025, 3, 1, 9, 0, 0);

        DeviceScanItem item = failed.ToDeviceScanItem(startedAt);

        Assert.Equal(ScanHistoryStatus.Failed, item.Status);
        Assert.Equal(startedAt, item.Timestamp);
        Assert.True(item.IsAgentUnavailableFailure);
        Assert.True(item.HasReport);
        Assert.Equal((40, 1), (item.ScannedCount, item.BlockedCount));
    }

    [Fact]
    public void QuarantinedFile_IsAnActiveProtectionRowOfItsFile()
    {
        var quarantine = new FileQuarantine(new QuarantineItem { Id = "q-1", Filepath = Path.Combine("data", "eicar.com"), Sha256 = "abc" });

        DeviceScanItem item = quarantine.ToDeviceScanItem();

        Assert.Equal("q-1", item.UniqueId);
        Assert.Equal(DeviceScanType.ActiveProtectionScan, item.ScanType);
        Assert.Equal(ThreatAction.Quarantine, item.Action);
        Assert.Equal("eicar.com", Assert.Single(item.Tags).LabelText);
        Assert.Equal("abc", item.FileHash);
    }

    [Fact]
    public void ReportItem_CanBeMarkedSafeOnlyWhileItsFileIsStillInQuarantine()
    {
        var quarantine = new FileQuarantine(new QuarantineItem { Id = "q-2", Filepath = Path.Combine("data", "eicar.com") });
        DeviceScanItem item = quarantine.ToDeviceScanItem();

        DeviceScanReportItem whileQuarantined = item.ToActiveProtectionReportItem(Array.Empty<ExclusionItemEx>(), new[] { quarantine });
        DeviceScanReportItem afterRestore = item.ToActiveProtectionReportItem(Array.Empty<ExclusionItemEx>(), Array.Empty<FileQuarantine>());

        Assert.True(whileQuarantined.CanAdd);
        Assert.False(afterRestore.CanAdd);
        Assert.Equal(item.ProcessPath, whileQuarantined.Path);
    }

    [Fact]
    public void ReportItem_OnANetworkShareCannotBeMarkedSafe()
    {
        var blocked = new DeviceScanItem { UniqueId = "d-1", Action = ThreatAction.BlockFile, ProcessPath = @"\\fileserver\share\tool.exe" };

        DeviceScanReportItem reportItem = blocked.ToActiveProtectionReportItem(Array.Empty<ExclusionItemEx>(), Array.Empty<FileQuarantine>());

        Assert.False(reportItem.CanAdd);
    }
}
