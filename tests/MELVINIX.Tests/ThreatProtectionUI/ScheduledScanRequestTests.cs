using CyviNor.Services;
using MELVINIX.Core.Modules.ThreatProtection.Models;
using Tpservices;
using Xunit;
using ScanType = MELVINIX.Core.Modules.ThreatProtection.Models.ScanType;

namespace MELVINIX.Tests.ThreatProtectionUI;

// The user schedules a scan in local time; the agent runs schedules in UTC, so the day can move with the hour.
public class ScheduledScanRequestTests
{
    [Theory]
    [InlineData(DayOfWeek.Monday, 0, 30)]
    [InlineData(DayOfWeek.Sunday, 23, 45)]
    [InlineData(DayOfWeek.Wednesday, 12, 0)]
    public void TheLocalDayAndTime_AreSentAsTheSameMomentInUtc(DayOfWeek day, int hour, int minute)
    {
        var item = new ScheduledScanItem { Id = "weekly", Type = ScanType.Quick, Days = new[] { day }, Hour = hour, Minute = minute, Enabled = true };

        ScheduledScan request = WebProtectionService.BuildScheduledScanRequest(item);

        // Read back as the agent's UTC schedule, the next run falls on the chosen local day and time.
        DateTime nextRunUtc = NextDate(DateTime.UtcNow.Date, (DayOfWeek)(int)Assert.Single(request.Schedule.Days))
            .AddHours(request.Schedule.Hour)
            .AddMinutes(request.Schedule.Minute);
        DateTime nextRunLocal = DateTime.SpecifyKind(nextRunUtc, DateTimeKind.Utc).ToLocalTime();
        Assert.Equal((day, hour, minute), (nextRunLocal.DayOfWeek, nextRunLocal.Hour, nextRunLocal.Minute));
        Assert.Equal("weekly", request.Id.Name);
        Assert.True(request.Enabled);
    }

    [Fact]
    public void EveryChosenDay_IsScheduled()
    {
        var item = new ScheduledScanItem { Id = "workdays", Type = ScanType.Full, Days = new[] { DayOfWeek.Monday, DayOfWeek.Friday }, Hour = 9, Minute = 15, Enabled = false };

        ScheduledScan request = WebProtectionService.BuildScheduledScanRequest(item);

        Assert.Equal(2, request.Schedule.Days.Distinct().Count());
        Assert.Equal(Tpservices.ScanType.Full, request.Scan.Type);
        Assert.Empty(request.Scan.Paths);
        Assert.False(request.Enabled);
    }

    [Fact]
    public void AFolderScan_CarriesItsFolderAndRemovesWhatItFinds()
    {
        string folder = Path.Combine(Path.GetTempPath(), "Downloads");
        var item = new ScheduledScanItem { Id = "folder", Type = ScanType.Folder, FolderPath = folder, Days = new[] { DayOfWeek.Tuesday }, Hour = 18, Minute = 0, Enabled = true };

        ScheduledScan request = WebProtectionService.BuildScheduledScanRequest(item);

        Assert.Equal(Tpservices.ScanType.Custom, request.Scan.Type);
        Assert.Equal(folder, Assert.Single(request.Scan.Paths));
        Assert.Contains(ScanFileAction.ScanDelete, request.Scan.Options.ActionsForInfected);
    }

    private static DateTime NextDate(DateTime from, DayOfWeek day)
    {
        return from.AddDays(((int)day - (int)from.DayOfWeek + 7) % 7);
    }
}
