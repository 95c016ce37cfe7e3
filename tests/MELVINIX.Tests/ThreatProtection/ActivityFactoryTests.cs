using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;
using Xunit;
using Action = Tpservices.ActivityEvent.Types.Action;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;
using ScanType = MELVINIX.ThreatProtection.Enums.ScanType;

namespace MELVINIX.Tests.ThreatProtection;

public class ActivityFactoryTests
{
    private const string Eicar = "[[\"Virus\",\"EICAR-Test-File\"]]";

    [Theory]
    [InlineData(ObserverKind.Ap, Action.Access, Outcome.Blocked, ObjectKind.File, null, typeof(FileMalware), nameof(IEventNotifier.NotifyFileMalwareDetected))]
    [InlineData(ObserverKind.Ap, Action.Quarantined, Outcome.Quarantined, ObjectKind.File, null, typeof(FileQuarantine), nameof(IEventNotifier.NotifyFileQuarantined))]
    [InlineData(ObserverKind.ScanOp, Action.Scan, Outcome.ThreatDetected, ObjectKind.File, null, typeof(FileMalware), nameof(IEventNotifier.NotifyFileMalwareDetected))]
    [InlineData(ObserverKind.ScanOp, Action.Failed, Outcome.Failed, ObjectKind.Folder, null, typeof(ScanActivity), nameof(IEventNotifier.NotifyScanActivity))]
    [InlineData(ObserverKind.WebOp, Action.Check, Outcome.Blocked, ObjectKind.Url, null, typeof(WebMalware), nameof(IEventNotifier.NotifyWebMalwareDetected))]
    [InlineData(ObserverKind.WebOp, Action.Check, Outcome.Failed, ObjectKind.Url, null, typeof(UrlScanError), nameof(IEventNotifier.NotifyUrlScanError))]
    [InlineData(ObserverKind.WebOp, Action.Access, Outcome.Blocked, ObjectKind.File, null, typeof(FileBlockedDownload), nameof(IEventNotifier.NotifyFileDownloadBlocked))]
    [InlineData(ObserverKind.WebOp, Action.Access, Outcome.Blocked, ObjectKind.Adware, null, typeof(Adware), nameof(IEventNotifier.NotifyAdwareDetected))]
    [InlineData(ObserverKind.NetworkOp, Action.Access, Outcome.Blocked, ObjectKind.IpAddress, null, typeof(NetworkAttack), nameof(IEventNotifier.NotifyNetworkAttackDetected))]
    [InlineData(ObserverKind.AtcOp, Action.Access, Outcome.Blocked, ObjectKind.Process, null, typeof(AtcDetection), nameof(IEventNotifier.NotifyAtcDetected))]
    [InlineData(ObserverKind.ExploitOp, Action.Access, Outcome.Blocked, ObjectKind.Process, null, typeof(Exploit), nameof(IEventNotifier.NotifyExploitDetected))]
    [InlineData(ObserverKind.RansomProtectOp, Action.Access, Outcome.Blocked, ObjectKind.Process, null, typeof(Ransomware), nameof(IEventNotifier.NotifyRansomwareDetected))]
    [InlineData(ObserverKind.DefUpdateOp, Action.Failed, Outcome.Failed, ObjectKind.Package, null, typeof(DefinitionStatus), nameof(IEventNotifier.NotifyDefinitionUpdateStatus))]
    [InlineData(ObserverKind.AgentOp, Action.Changed, Outcome.Succeeded, ObjectKind.Agent, ActivityDataKeys.AgentStatus, typeof(AgentStatusActivity), nameof(IEventNotifier.NotifyAgentStatusChange))]
    [InlineData(ObserverKind.AgentOp, Action.Check, Outcome.Succeeded, ObjectKind.Package, null, typeof(AntivirusDetectionReport), nameof(IEventNotifier.NotifyAntivirusDetectionReport))]
    [InlineData(ObserverKind.ActivityOp, Action.Changed, Outcome.Succeeded, ObjectKind.Item, null, typeof(ProtectionBlockedCounts), nameof(IEventNotifier.NotifyProtectionBlockedCounts))]
    [InlineData(ObserverKind.ActivityOp, Action.Changed, Outcome.Succeeded, ObjectKind.Report, null, null, nameof(IEventNotifier.NotifyScanReport))]
    [InlineData(ObserverKind.QuarantineOp, Action.Cleanup, Outcome.Succeeded, ObjectKind.Item, null, typeof(QuarantineCleared), nameof(IEventNotifier.NotifyQuarantineCleared))]
    [InlineData(ObserverKind.HistoryOp, Action.Cleanup, Outcome.Succeeded, ObjectKind.Report, null, typeof(HistoryCleared), nameof(IEventNotifier.NotifyHistoryCleared))]
    [InlineData(ObserverKind.ConfigOp, Action.Changed, Outcome.Failed, ObjectKind.System, null, typeof(ErrorActivity), nameof(IEventNotifier.NotifyErrorActivity))]
    public void Handle_RaisesTheMatchingActivity(ObserverKind observer, Action action, Outcome outcome, ObjectKind target,
        string dataKey, Type expectedType, string expectedNotification)
    {
        var notifier = new RecordingNotifier();
        var activityEvent = Event(observer, action, outcome, target, "target-id");
        if (dataKey != null)
            activityEvent.Data[dataKey] = "Running";

        IActivity activity = new ActivityFactory().Handle(notifier, activityEvent);

        Assert.NotNull(activity);
        if (expectedType != null)
            Assert.IsType(expectedType, activity);
        Assert.Equal(new[] { expectedNotification, nameof(IEventNotifier.NotifyActivityEvent) }, notifier.Calls.Select(c => c.Name));
        Assert.Same(activityEvent, activity.ActivityEvent);
    }

    [Fact]
    public void Handle_IgnoresAnEventNoActivityTakes()
    {
        var notifier = new RecordingNotifier();

        var activity = new ActivityFactory().Handle(notifier, Event(ObserverKind.ConfigOp, Action.Changed, Outcome.Succeeded, ObjectKind.System, null));

        Assert.Null(activity);
        Assert.Empty(notifier.Calls);
    }

    [Fact]
    public void Handle_ReadsTheEventData()
    {
        var factory = new ActivityFactory();
        var notifier = new RecordingNotifier();

        var scan = Event(ObserverKind.SchScanOp, Action.Completed, Outcome.Succeeded, ObjectKind.Folder, "/data");
        scan.Data[ActivityDataKeys.ScanId] = "scan-1";
        scan.Data[ActivityDataKeys.ScanType] = "Full";
        scan.Data[ActivityDataKeys.ScannedCount] = "12";
        scan.Data[ActivityDataKeys.DetectedCount] = "1";
        scan.Data[ActivityDataKeys.Progress] = "100";
        var scanActivity = Assert.IsType<ScanActivity>(factory.Handle(notifier, scan));
        Assert.Equal(("scan-1", ScanType.Scheduled, ScanKind.Full, ScanStatus.Completed, 12, 1, 100),
            (scanActivity.ScanId, scanActivity.Type, scanActivity.Kind, scanActivity.Status, scanActivity.ScannedCount,
                scanActivity.DetectedCount, scanActivity.ScanPercent));

        var malware = Event(ObserverKind.Ap, Action.Access, Outcome.Blocked, ObjectKind.File, "/data/eicar.com");
        malware.Data[ActivityDataKeys.Threats] = Eicar;
        malware.Data[ActivityDataKeys.Sha256] = "abc";
        malware.Data[ActivityDataKeys.ReportId] = "r-1";
        var fileMalware = Assert.IsType<FileMalware>(factory.Handle(notifier, malware));
        Assert.Equal(("/data/eicar.com", "abc", "r-1", ThreatAction.BlockFile, true),
            (fileMalware.Source, fileMalware.Sha256Hash, fileMalware.ReportId, fileMalware.Action, fileMalware.IsActiveProtection));
        Assert.Equal("EICAR-Test-File", Assert.Single(fileMalware.Threats).Name);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_700_000_000).LocalDateTime, fileMalware.Timestamp);

        var ransom = Event(ObserverKind.RansomProtectOp, Action.Access, Outcome.Blocked, ObjectKind.Process, "C:\\bad.exe");
        ransom.Data[ActivityDataKeys.CommandLine] = "bad.exe -x";
        ransom.Data[ActivityDataKeys.BackedUpFiles] = "[{\"id\":\"1\",\"groupid\":\"g\",\"file_path\":\"C:\\\\doc.txt\",\"size\":3}]";
        var ransomware = Assert.IsType<Ransomware>(factory.Handle(notifier, ransom));
        Assert.Equal(("C:\\bad.exe", "bad.exe -x"), (ransomware.ProcessPath, ransomware.CommandLine));
        Assert.Equal(("g", "C:\\doc.txt"), (ransomware.BackedUpFiles[0].GroupId, ransomware.BackedUpFiles[0].FilePath));

        var report = Event(ObserverKind.ActivityOp, Action.Changed, Outcome.Succeeded, ObjectKind.Report, null);
        report.Data[ActivityDataKeys.Overall] = "[{\"observer\":\"WebOp\",\"kind\":\"Url\",\"scanCount\":5,\"blockCount\":2}]";
        factory.Handle(notifier, report);
        var overall = (ScanResult[])notifier.Calls.Single(c => c.Name == nameof(IEventNotifier.NotifyScanReport)).Argument;
        Assert.Equal((ObserverKind.WebOp, ObjectKind.Url, 5L, 2L),
            (overall[0].ObserverKind, overall[0].Kind, overall[0].ScanCount, overall[0].ThreatCount));
    }

    [Theory]
    [InlineData(ObjectKind.File, Outcome.Quarantined, FeatureType.ActiveProtection, typeof(FileQuarantine))]
    [InlineData(ObjectKind.File, Outcome.Blocked, FeatureType.ActiveProtection, typeof(FileMalware))]
    [InlineData(ObjectKind.File, Outcome.Blocked, FeatureType.WebProtection, typeof(FileBlockedDownload))]
    [InlineData(ObjectKind.Url, Outcome.Blocked, FeatureType.WebProtection, typeof(WebMalware))]
    [InlineData(ObjectKind.IpAddress, Outcome.Blocked, FeatureType.WebProtection, typeof(NetworkAttack))]
    [InlineData(ObjectKind.Process, Outcome.Blocked, FeatureType.RansomProtect, typeof(Ransomware))]
    [InlineData(ObjectKind.Agent, Outcome.Failed, FeatureType.DefUpdate, null)]
    public void Convert_TurnsADetectionIntoItsThreat(ObjectKind kind, Outcome outcome, FeatureType origin, Type expectedType)
    {
        var detection = new Detection
        {
            Timestamp = 1_700_000_000,
            ObjectType = kind,
            ObjectName = "/data/eicar.com",
            ActionTaken = outcome,
            ActionOrigin = origin,
        };
        detection.AdditionalDetails[ActivityDataKeys.Threats] = Eicar;
        detection.AdditionalDetails[ActivityDataKeys.QuarantineId] = "q-1";

        IThreat threat = new ActivityFactory().Convert(detection);

        if (expectedType == null)
        {
            Assert.Null(threat);
            return;
        }

        Assert.IsType(expectedType, threat);
        Assert.Equal(("/data/eicar.com", kind, "EICAR-Test-File"), (threat.Source, threat.ObjectKind, threat.Threats.Single().Name));
        if (threat is FileQuarantine quarantine)
            Assert.Equal(("q-1", true), (quarantine.Id, quarantine.IsOnAccessQuarantine));
    }

    private static ActivityEvent Event(ObserverKind observer, Action action, Outcome outcome, ObjectKind target, string targetId)
    {
        return new ActivityEvent
        {
            Observer = new ActivityEvent.Types.Observer { Kind = observer, Id = "test" },
            Action = action,
            Outcome = outcome,
            Target = new ActivityEvent.Types.Object { Kind = target, Id = targetId ?? string.Empty },
            At = 1_700_000_000,
        };
    }

    internal sealed class RecordingNotifier : IEventNotifier
    {
        public List<(string Name, object Argument)> Calls { get; } = new();

        private void Record(object argument, [System.Runtime.CompilerServices.CallerMemberName] string name = "") => Calls.Add((name, argument));

        public void NotifyActivityEvent(IActivity activity) => Record(activity);
        public void NotifyWebMalwareDetected(WebMalware notification) => Record(notification);
        public void NotifyFileDownloadBlocked(FileBlockedDownload notification) => Record(notification);
        public void NotifyFileMalwareDetected(FileMalware notification) => Record(notification);
        public void NotifyNetworkAttackDetected(NetworkAttack notification) => Record(notification);
        public void NotifyFileQuarantined(FileQuarantine notification) => Record(notification);
        public void NotifyAtcDetected(AtcDetection notification) => Record(notification);
        public void NotifyExploitDetected(Exploit notification) => Record(notification);
        public void NotifyRansomwareDetected(Ransomware notification) => Record(notification);
        public void NotifyAdwareDetected(Adware notification) => Record(notification);
        public void NotifyScanReport(ScanResult[] overallScanResults, ScanResult[] todayScanResults) => Record(overallScanResults);
        public void NotifyProtectionBlockedCounts(ProtectionBlockedCounts counts) => Record(counts);
        public void NotifyDefinitionUpdateStatus(DefinitionStatus status) => Record(status);
        public void NotifyAgentStatusChange(AgentStatusActivity agentStatus) => Record(agentStatus);
        public void NotifyQuarantineCleared(QuarantineCleared quarantineClear) => Record(quarantineClear);
        public void NotifyHistoryCleared(HistoryCleared historyCleared) => Record(historyCleared);
        public void NotifyUrlScanError(UrlScanError urlScanError) => Record(urlScanError);
        public void NotifyAntivirusDetectionReport(AntivirusDetectionReport antivirusConflict) => Record(antivirusConflict);
        public void NotifyScanActivity(ScanActivity scanActivity) => Record(scanActivity);
        public void NotifyErrorActivity(ErrorActivity errorActivity) => Record(errorActivity);
    }
}
