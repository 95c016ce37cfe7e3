using System.Collections.Concurrent;
using System.Diagnostics;
using MELVINIX.Common.Enums;
using MELVINIX.Orchestrator.Core.Client;
using MELVINIX.Orchestrator.Core.Events;
using MELVINIX.Orchestrator.Core.Factories;
using MELVINIX.Orchestrator.Core.Installation;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Product;
using MELVINIX.Orchestrator.Core.Services;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MELVINIX.Tests.Orchestrator;

/// <summary>
/// The orchestrator client against the orchestrator stand-in (stubs/Orchestrator), which the project's
/// own OrchestratorProcessManager starts from beside the tests. All tests share one pipe name, so they run
/// in this one class, one after another.
/// </summary>
public sealed class OrchestratorClientTests : IDisposable
{
    private const string RegistryPath = @"Computer\HKEY_CURRENT_USER\Software\MELVINIX\Tests\ManagedProducts\webprotection";
    private static readonly ILoggerProvider Logs = NullLoggerProvider.Instance;
    private const string StandInFolder = "Orchestrator";
    private static readonly Lazy<string> StandInName = new(PrepareStandIn);

    private readonly string _logDirectory = Directory.CreateTempSubdirectory("orchestrator-tests-").FullName;

    [Fact]
    public async Task ExecuteAsync_StartsTheOrchestrator_InstallsThenUninstallsWithProgress()
    {
        using var client = CreateClient(autoShutdown: true);
        var progress = new ConcurrentQueue<OrchestratorProgressEventArgs>();
        var completions = new ConcurrentQueue<OrchestratorCompletionEventArgs>();
        client.ProgressUpdated += (_, e) => progress.Enqueue(e);
        client.OperationCompleted += (_, e) => completions.Enqueue(e);
        using var statusService = new ManagedProductStatusService(client, CreateCheckerFactory(), Logs);

        var installed = await client.ExecuteAsync(Command(RequestAction.Install, "WebProtection_2.4.1.exe"));

        Assert.True(installed.IsSuccess, installed.ErrorMessage);
        Assert.Equal(InstallerExitCode.Success, installed.ResultCode);
        Assert.Equal("2.4.1", installed.Version);
        await WaitUntilAsync(() => progress.Any(p => p.Phase == OperationPhase.Completed));
        Assert.Contains(progress, p => p.Phase == OperationPhase.Downloading && p.Action == RequestAction.Install);
        Assert.Contains(progress, p => p.Phase == OperationPhase.Installing && p.ProductAccess == ProductAccess.WebProtection);
        var current = statusService.GetCurrentStatus(ProductAccess.WebProtection);
        Assert.Equal(InstallationStatusType.Installed, current.Status);
        Assert.Equal("2.4.1", current.Version);

        // With auto-shutdown the orchestrator exits after its operation; the next command starts it again
        await WaitUntilAsync(() => !IsStandInRunning());
        progress.Clear();
        var uninstalled = await client.ExecuteAsync(Command(RequestAction.Uninstall));

        Assert.True(uninstalled.IsSuccess, uninstalled.ErrorMessage);
        await WaitUntilAsync(() => progress.Any(p => p.Phase == OperationPhase.Completed));
        Assert.Contains(progress, p => p.Phase == OperationPhase.Uninstalling && p.Action == RequestAction.Uninstall);
        Assert.Equal(new[] { true, true }, completions.Select(c => c.Success));
    }

    [Fact]
    public async Task ExecuteAsync_InstallOfAnInstalledProduct_IsSuccessAndUninstallOfAMissingOneFails()
    {
        using var client = CreateClient(autoShutdown: false);
        await client.ExecuteAsync(Command(RequestAction.Install, "WebProtection_1.0.0.exe"));

        var again = await client.ExecuteAsync(Command(RequestAction.Install, "WebProtection_1.0.0.exe"));
        Assert.Equal(InstallerExitCode.AlreadyInstalled, again.ResultCode);
        Assert.True(again.IsSuccess);

        await client.ExecuteAsync(Command(RequestAction.Uninstall));
        var missing = await client.ExecuteAsync(Command(RequestAction.Uninstall));
        Assert.False(missing.IsSuccess);
        Assert.Equal(InstallerExitCode.NoUninstallerFound, missing.ResultCode);

        var operations = await client.ListOperationsAsync();
        Assert.Equal(4, operations.Count);
        Assert.All(operations, o => Assert.Equal(nameof(ProductAccess.WebProtection), o.ProductName));
        Assert.Empty(await client.GetActiveOperationsAsync());
    }

    [Fact]
    public async Task Communicator_StatusRequests_FollowTheOperationAndTheInstalledEntitlement()
    {
        var (communicator, _, processManager, progress) = await StartWithCommunicatorAsync();
        using var _communicator = communicator;

        Assert.False(await communicator.IsApplicationInstalledAsync("webprotection"));
        var (operationId, result) = await communicator.SendCommandAndWaitAsync(
            Command(RequestAction.Install, "WebProtection_3.1.0.exe"), TimeSpan.FromSeconds(30));

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.True(await communicator.IsApplicationInstalledAsync("webprotection"));
        Assert.False(await communicator.IsApplicationInstalledAsync("sugarsync"));
        var status = await communicator.GetOperationStatusAsync(operationId);
        Assert.Equal(OperationPhase.Completed, status.CurrentPhase);
        Assert.Null(await communicator.GetOperationStatusAsync("no-such-operation"));
        Assert.Single(await communicator.ListOperationsAsync(), o => o.OperationId == operationId);

        // The orchestrator serves one client at a time: the shutdown request comes on a new connection
        communicator.Dispose();
        Assert.True(await processManager.RequestShutdownAsync(10000));
        Assert.False(IsStandInRunning());
    }

    [Fact]
    public async Task Communicator_CancelOfARunningInstall_EndsItCancelled()
    {
        var (communicator, _, processManager, progress) = await StartWithCommunicatorAsync();
        using var _communicator = communicator;

        var install = communicator.SendCommandAndWaitAsync(
            Command(RequestAction.Install, "WebProtection_3.1.0.exe"), TimeSpan.FromSeconds(30));
        await WaitUntilAsync(() => !progress.IsEmpty);
        var operationId = progress.First().OperationId;

        Assert.Contains(await communicator.ListOperationsAsync(), o => o.OperationId == operationId && o.IsActive);
        Assert.True(await communicator.SendCancellationAsync(operationId));
        var (_, result) = await install;

        Assert.False(result.IsSuccess);
        Assert.Equal(InstallerExitCode.OperationCancelled, result.ResultCode);
        Assert.Equal(OperationPhase.Failed, (await communicator.GetOperationStatusAsync(operationId)).CurrentPhase);
        Assert.False(await communicator.SendCancellationAsync(operationId));
        Assert.False(await communicator.IsApplicationInstalledAsync("webprotection"));
        communicator.Dispose();
        await processManager.RequestShutdownAsync(10000);
    }

    [Fact]
    public async Task HealthMonitor_AnswersHeartbeats_AndDetectsADeadOrchestrator()
    {
        var (communicator, healthMonitor, processManager, _) = await StartWithCommunicatorAsync();
        using var _communicator = communicator;
        var changes = new ConcurrentQueue<OrchestratorHealthStatusEventArgs>();
        var crashes = new ConcurrentQueue<OrchestratorProcessCrashedEventArgs>();
        healthMonitor.HealthStatusChanged += (_, e) => changes.Enqueue(e);
        processManager.ProcessCrashed += (_, e) => crashes.Enqueue(e);

        Assert.True(await communicator.SendHeartbeatAsync());
        Assert.True(await healthMonitor.CheckHealthAsync());

        foreach (var process in Process.GetProcessesByName(StandInName.Value))
        {
            using (process)
            {
                process.Kill();
                await process.WaitForExitAsync();
            }
        }

        Assert.False(await healthMonitor.CheckHealthAsync());
        Assert.False(healthMonitor.IsHealthy);
        Assert.Contains(changes, c => !c.IsHealthy && !c.ProcessRunning);
        await WaitUntilAsync(() => !crashes.IsEmpty);
        Assert.False(await communicator.SendHeartbeatAsync());
    }

    [Theory]
    [InlineData(ProductAccess.WebProtection, null)]
    [InlineData(ProductAccess.LiveDrive, "Check failed")]
    public async Task StatusService_ReportsTheCheckersInstalledState(ProductAccess product, string expectedError)
    {
        using var client = CreateClient(autoShutdown: true);
        using var statusService = new ManagedProductStatusService(client, CreateCheckerFactory(), Logs);

        // No such Windows service exists here (and outside Windows there are no services): not installed
        var status = await statusService.GetInstallationStatusAsync(product);

        Assert.False(status.IsInstalled);
        Assert.Equal(InstallationStatusType.NotInstalled, status.Status);
        if (expectedError != null)
        {
            Assert.StartsWith(expectedError, status.ErrorMessage);
        }
    }

    [Fact]
    public async Task StatusService_AfterAnUninstall_ReadsNotInstalled()
    {
        using var client = CreateClient(autoShutdown: false);
        using var statusService = new ManagedProductStatusService(client, CreateCheckerFactory(), Logs);

        var installed = await client.ExecuteAsync(Command(RequestAction.Install, "WebProtection_2.4.1.exe"));
        Assert.True(installed.IsSuccess, installed.ErrorMessage);
        Assert.Equal(InstallationStatusType.Installed, statusService.GetCurrentStatus(ProductAccess.WebProtection).Status);

        var uninstalled = await client.ExecuteAsync(Command(RequestAction.Uninstall));
        Assert.True(uninstalled.IsSuccess, uninstalled.ErrorMessage);
        ProductStatusInfo status = statusService.GetCurrentStatus(ProductAccess.WebProtection);
        Assert.Equal(InstallationStatusType.NotInstalled, status.Status);
        Assert.False(status.IsError);
    }

    [Fact]
    public void StatusService_RebootRequiredResult_IsReportedAsPendingRebootAndCompleted()
    {
        using var client = CreateClient(autoShutdown: true);
        using var statusService = new ManagedProductStatusService(client, CreateCheckerFactory(), Logs);
        ProductStatusInfo raised = null;
        statusService.StatusChanged += (_, e) => raised = e.StatusInfo;

        statusService.UpdateProductStatus(ProductAccess.WebProtection, InstallationStatusType.PendingReboot,
            InstallerExitCode.RebootRequired, action: RequestAction.Install, version: "2.0.0");

        Assert.Equal(OperationPhase.Completed, raised.CurrentPhase);
        Assert.True(raised.RequiresReboot);
        Assert.False(raised.IsError);
    }

    public void Dispose()
    {
        // A failed test may leave its orchestrator running: stop it before the next test starts one
        foreach (var process in Process.GetProcessesByName(StandInName.Value))
        {
            using (process)
            {
                process.Kill();
                process.WaitForExit(5000);
            }
        }

        Directory.Delete(_logDirectory, true);
    }

    private OrchestratorConfiguration CreateConfiguration(bool autoShutdown) => new()
    {
        LogDirectory = _logDirectory,
        AppfolderName = StandInFolder,
        ExecutableName = StandInName.Value + (OperatingSystem.IsWindows() ? ".exe" : string.Empty),
        AutoShutdownAfterOperations = autoShutdown,
        DefaultTimeout = TimeSpan.FromSeconds(30),
        HealthCheckInterval = TimeSpan.FromSeconds(2),
        StartupHealthCheckDelay = 0
    };

    private OrchestratorClient CreateClient(bool autoShutdown) =>
        new(CreateConfiguration(autoShutdown), Logs, new RecordingTelemetry(), new ManagedProductRegistry(Logs));

    private async Task<(OrchestratorPipeCommunicator, OrchestratorHealthMonitor, OrchestratorProcessManager, ConcurrentQueue<OrchestratorProgressContext>)>
        StartWithCommunicatorAsync()
    {
        var progress = new ConcurrentQueue<OrchestratorProgressContext>();
        var configuration = CreateConfiguration(autoShutdown: false);
        var communicator = new OrchestratorPipeCommunicator(Logs, progress.Enqueue);
        var healthMonitor = new OrchestratorHealthMonitor(Logs, communicator, configuration);
        var processManager = new OrchestratorProcessManager(Logs, configuration, healthMonitor);

        await processManager.EnsureOrchestratorRunningAsync();
        await communicator.ConnectAsync();
        return (communicator, healthMonitor, processManager, progress);
    }

    private static InstallationCheckerFactory CreateCheckerFactory()
    {
        var configurations = new ProductConfigurationProvider([new TestWebProtectionConfiguration()], Logs);
        return new InstallationCheckerFactory([new WebProtectionInstallationChecker(Logs, configurations)], Logs);
    }

    private static OrchestratorCommand Command(RequestAction action, string fileName = null) => new()
    {
        Action = action,
        ProductAccess = ProductAccess.WebProtection,
        FileName = fileName,
        ManagedProductsRegistryPath = RegistryPath,
        Timeout = TimeSpan.FromSeconds(30)
    };

    private static bool IsStandInRunning()
    {
        var processes = Process.GetProcessesByName(StandInName.Value);
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return processes.Length > 0;
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(15), "Condition not met within 15 s");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// The stand-in is copied into the Orchestrator folder beside the tests. Outside Windows the process manager names the process
    /// after the executable without its extension, so a copy without a dot in its name is started there.
    /// </summary>
    private static string PrepareStandIn()
    {
        if (OperatingSystem.IsWindows())
        {
            return "CyviNor.Orchestrator";
        }

        const string name = "CyviNorOrch";
        var folder = Path.Combine(AppContext.BaseDirectory, StandInFolder);
        File.Copy(Path.Combine(folder, "CyviNor.Orchestrator"), Path.Combine(folder, name), true);
        return name;
    }

    private sealed class TestWebProtectionConfiguration : IProductConfiguration
    {
        public ProductAccess ProductAccess => ProductAccess.WebProtection;
        public string GetEntitlementName() => "webprotection";
        public string GetDownloadUrl() => "http://127.0.0.1:9/WebProtection_2.4.1.exe";
        public string GetSourceApplicationCachePath(ProductAccess product) => Path.GetTempPath();
        public InstallationMode GetInstallationMode(ProductAccess product) => InstallationMode.Silent;
        public Dictionary<string, string> GetInstallationParameters() => new();
        public string GetServiceDisplayName() => "MELVINIX Tests No Such Service";
        public string GetAppUninstallDisplayName() => "MELVINIX Web Protection";
    }
}
