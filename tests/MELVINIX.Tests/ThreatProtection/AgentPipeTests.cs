extern alias agentstub;
using System.Text;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Connections;
using Microsoft.Extensions.Logging.Abstractions;
using Tpservices;
using Xunit;
using AgentHost = agentstub::ThreatProtectionAgent.AgentHost;

namespace MELVINIX.Tests.ThreatProtection;

/// <summary>Every test class that starts the agent stand-in: the client's pipe names are fixed, so they run one at a time.</summary>
[CollectionDefinition(Name)]
public class AgentPipeCollection
{
    public const string Name = "ThreatProtectionAgent pipes";
}

/// <summary>004's AgentClient and ServiceClient over the agent's and the service's pipes, against the agent stand-in.</summary>
[Collection(AgentPipeCollection.Name)]
public class AgentPipeTests : IAsyncLifetime
{
    private static readonly string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    private readonly AgentClient _agent = AgentClient.GetInstance(NullLoggerProvider.Instance);
    private readonly ServiceClient _service = ServiceClient.GetInstance(NullLoggerProvider.Instance);
    private readonly CancellationToken _token = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "melvinix-tp-" + Guid.NewGuid().ToString("N"));
    private readonly List<Type> _activityTypes = new();
    private AgentHost _host;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        _host = await AgentHost.StartAsync();
    }

    public async Task DisposeAsync()
    {
        _agent.Dispose();
        _service.Dispose();
        await _host.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Status_IsLicenseInvalidAndScansAreRefused_UntilLicenceIsSet()
    {
        Assert.Equal(AgentStatusEnum.LicenseInvalid, (await _service.GetAgentStatusAsync(_token)).Status);
        var refused = await _agent.ScanCreateAsync(CustomScan(_folder), _token);
        Assert.Equal(ResponseCodes.Fail, refused.Status.Response_);

        var licence = await _agent.SetLicenseAsync(true, TimeSpan.FromHours(1).TotalSeconds, "web-protection-token", _token);

        Assert.True(licence.IsLicensed);
        Assert.Equal(LicenseState.Types.TokenValidationStatus.Unauthorized, licence.TokenStatus);
        Assert.Equal(AgentStatusEnum.Running, (await _service.GetAgentStatusAsync(_token)).Status);
    }

    [Fact]
    public async Task Configuration_IsReadBackAsSet()
    {
        var configuration = new Configurations
        {
            ScannerConfig = new ScannerConfig { ScanArchives = true, MaxArchiveDepthLevel = 3 },
            WebConfiguration = new WebConfiguration { BlockPagePath = _folder, BlockPageEntropy = "entropy" }
        };

        Assert.Equal(ResponseCodes.Success, (await _agent.SetConfigurationAsync(configuration, _token)).Response_);
        var read = await _agent.GetConfigurationAsync(_token);

        Assert.True(read.ScannerConfig.ScanArchives);
        Assert.Equal(3u, read.ScannerConfig.MaxArchiveDepthLevel);
        Assert.Equal(_folder, read.WebConfiguration.BlockPagePath);
        Assert.Equal("entropy", read.WebConfiguration.BlockPageEntropy);
    }

    [Fact]
    public async Task Exclusions_AreAddedListedAndRemoved()
    {
        var paths = new ExcludedPaths { Type = ObjectKind.Folder, Paths = { _folder } };

        Assert.Equal(ResponseCodes.Success, (await _agent.ExcludePathsAsync(paths, _token)).Response_);
        Assert.Equal(new[] { _folder }, (await _agent.GetExclusionsAsync(new ExcludeType { Type = ObjectKind.Folder }, _token)).Paths);
        Assert.Contains((await _agent.GetExclusionsAsync(_token)).Exclusions, e => e.Type == ObjectKind.Folder && e.Paths.Contains(_folder));

        Assert.Equal(ResponseCodes.Success, (await _agent.RemoveExcludedPathsAsync(paths, _token)).Response_);
        Assert.Empty((await _agent.GetExclusionsAsync(_token)).Exclusions);
        Assert.Equal(ResponseCodes.Fail, (await _agent.RemoveExcludedPathsAsync(paths, _token)).Response_);
    }

    [Fact]
    public async Task ScheduledScan_IsAddedAndRemoved()
    {
        var scan = new ScheduledScan
        {
            Id = new ScheduledScanId { Name = "weekly" },
            Scan = new ScanCreateRequest { Type = Tpservices.ScanType.Quick },
            Schedule = new ScanSchedule { Days = { ScheduleDay.ScheduleMonday }, Hour = 3 },
            Enabled = true
        };

        Assert.Equal(ResponseCodes.Success, (await _agent.ScheduleScansAsync(scan, _token)).Response_);
        Assert.Equal("weekly", Assert.Single((await _agent.GetScheduledScansAsync(_token)).Scans).Id.Name);
        Assert.Equal("weekly", (await _agent.GetScheduledScanInfoAsync(_token)).Next.Id.Name);

        Assert.Equal(ResponseCodes.Success, (await _agent.RemoveScheduledScanAsync(scan.Id, _token)).Response_);
        Assert.Empty((await _agent.GetScheduledScansAsync(_token)).Scans);
        Assert.Equal(ResponseCodes.Fail, (await _agent.RemoveScheduledScanAsync(scan.Id, _token)).Response_);
    }

    [Fact]
    public async Task CustomScan_OfFolderWithEicarFile_ReportsOneDetection()
    {
        var infected = Path.Combine(_folder, "eicar.com");
        File.WriteAllText(infected, Eicar, Encoding.ASCII);
        File.WriteAllText(Path.Combine(_folder, "clean.txt"), "clean");

        var (scanId, completed) = await ScanFolderAsync();

        Assert.Contains(typeof(FileMalware), _activityTypes);
        Assert.Contains(typeof(FileQuarantine), _activityTypes);
        Assert.Contains(typeof(ScanActivity), _activityTypes);
        Assert.Equal("2", completed.Data[ActivityDataKeys.ScannedCount]);
        Assert.Equal("1", completed.Data[ActivityDataKeys.DetectedCount]);
        Assert.Equal(infected, Assert.Single((await _agent.GetScanDetectionsAsync(scanId, _token)).Detections).ObjectName);
        var history = Assert.Single((await _agent.GetScanHistoryAsync(0, 0, _token)).Entries);
        Assert.Equal(ScanHistoryEntry.Types.Status.Completed, history.Status);
        Assert.Equal(1, history.DetectionCount);
    }

    [Fact]
    public async Task Quarantine_IsListedRestoredAndDeleted()
    {
        var files = new[] { Path.Combine(_folder, "a.com"), Path.Combine(_folder, "b.com") };
        foreach (var file in files)
        {
            File.WriteAllText(file, Eicar, Encoding.ASCII);
        }

        await ScanFolderAsync();
        var items = (await _agent.GetQuarantineItemsAsync(0, 10, _token)).Items;
        Assert.Equal(files.Order(), items.Select(i => i.Filepath).Order());
        Assert.All(files, file => Assert.False(File.Exists(file)));

        var restored = items[0];
        Assert.Equal(ResponseCodes.Success, (await _agent.RestoreQuarantineAsync(restored.Id, true, true, "", false, _token)).Response_);
        Assert.Equal(Eicar, File.ReadAllText(restored.Filepath));

        Assert.Equal(ResponseCodes.Success, (await _agent.DeleteQuarantineAsync(new[] { items[1].Id }, _token)).Response_);
        Assert.Empty((await _agent.GetQuarantineItemsAsync(0, 10, _token)).Items);
        Assert.Equal(ResponseCodes.Fail, (await _agent.DeleteQuarantineAsync(new[] { items[1].Id }, _token)).Response_);
    }

    private static ScanCreateRequest CustomScan(string folder)
    {
        return new ScanCreateRequest { Type = Tpservices.ScanType.Custom, Paths = { folder } };
    }

    /// <summary>Licenses the agent, scans the test folder and returns the scan's completion event from the activity stream.</summary>
    private async Task<(string ScanId, ActivityEvent Completed)> ScanFolderAsync()
    {
        await _agent.SetLicenseAsync(true, TimeSpan.FromHours(1).TotalSeconds, string.Empty, _token);
        await using var activities = _agent.MonitorActivityAsync(_token).GetAsyncEnumerator(_token);

        // The stream opens with the agent's status; after it the scan's events cannot be missed.
        Assert.True(await activities.MoveNextAsync());
        var created = await _agent.ScanCreateAsync(CustomScan(_folder), _token);
        Assert.Equal(ResponseCodes.Success, created.Status.Response_);

        while (await activities.MoveNextAsync())
        {
            var activity = activities.Current;
            if (new ActivityFactory().Handle(new ActivityFactoryTests.RecordingNotifier(), activity) is { } handled)
            {
                _activityTypes.Add(handled.GetType());
            }

            if (activity.Action == ActivityEvent.Types.Action.Completed &&
                activity.Data.TryGetValue(ActivityDataKeys.ScanId, out var scanId) && scanId == created.ScanId.Id)
            {
                return (scanId, activity);
            }
        }

        throw new InvalidOperationException("The activity stream ended before the scan completed.");
    }
}
