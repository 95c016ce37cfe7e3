using System.Diagnostics;
using MELVINIX.Common.Enums;
using MELVINIX.Orchestrator.Core.Client;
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

namespace MELVINIX.Tests.AppUpdates;

/// <summary>
/// The orchestrator stand-in serves one pipe name: tests that start it run alone, after the others.
/// </summary>
[CollectionDefinition(nameof(OrchestratorPipeCollection), DisableParallelization = true)]
public class OrchestratorPipeCollection
{
}

/// <summary>
/// ManagedProductStatusService follows the operations the orchestrator stand-in (stubs/Orchestrator) runs.
/// </summary>
[Collection(nameof(OrchestratorPipeCollection))]
public sealed class ManagedProductStatusTests : IDisposable
{
    private const string RegistryPath = @"Computer\HKEY_CURRENT_USER\Software\MELVINIX\Tests\AppUpdates\webprotection";
    private static readonly ILoggerProvider Logs = NullLoggerProvider.Instance;
    private readonly string _logDirectory = Directory.CreateTempSubdirectory("managed-product-tests-").FullName;
    private readonly string _standInName = PrepareStandIn();

    [Fact]
    public async Task Uninstall_LeavesTheProductNotInstalled()
    {
        using var client = new OrchestratorClient(new OrchestratorConfiguration
        {
            LogDirectory = _logDirectory,
            AppfolderName = "Orchestrator",
            ExecutableName = _standInName + (OperatingSystem.IsWindows() ? ".exe" : string.Empty),
            AutoShutdownAfterOperations = false,
            DefaultTimeout = TimeSpan.FromSeconds(30),
            HealthCheckInterval = TimeSpan.FromSeconds(2),
            StartupHealthCheckDelay = 0
        }, Logs, new NoTelemetry(), new ManagedProductRegistry(Logs));
        var checkers = new InstallationCheckerFactory([new WebProtectionInstallationChecker(Logs, new ProductConfigurationProvider([new TestConfiguration()], Logs))], Logs);
        using var statusService = new ManagedProductStatusService(client, checkers, Logs);

        var installed = await client.ExecuteAsync(Command(RequestAction.Install, "WebProtection_2.4.1.exe"));
        Assert.True(installed.IsSuccess, installed.ErrorMessage);
        Assert.Equal(InstallationStatusType.Installed, statusService.GetCurrentStatus(ProductAccess.WebProtection).Status);

        var uninstalled = await client.ExecuteAsync(Command(RequestAction.Uninstall));
        Assert.True(uninstalled.IsSuccess, uninstalled.ErrorMessage);
        ProductStatusInfo status = statusService.GetCurrentStatus(ProductAccess.WebProtection);
        Assert.Equal(InstallationStatusType.NotInstalled, status.Status);
        Assert.Equal(RequestAction.Uninstall, status.CurrentAction);
        Assert.False(status.IsError);
    }

    public void Dispose()
    {
        foreach (var process in Process.GetProcessesByName(_standInName))
        {
            using (process)
            {
                process.Kill();
                process.WaitForExit(5000);
            }
        }

        Directory.Delete(_logDirectory, true);
    }

    private static OrchestratorCommand Command(RequestAction action, string fileName = null) => new()
    {
        Action = action,
        ProductAccess = ProductAccess.WebProtection,
        FileName = fileName,
        ManagedProductsRegistryPath = RegistryPath,
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// The stand-in sits in the Orchestrator folder beside the tests. Outside Windows the process manager names the process
    /// after the executable without its extension, so a copy without a dot in its name is started there.
    /// </summary>
    private static string PrepareStandIn()
    {
        if (OperatingSystem.IsWindows())
        {
            return "CyviNor.Orchestrator";
        }

        const string name = "CyviNorOrchUpd";
        var folder = Path.Combine(AppContext.BaseDirectory, "Orchestrator");
        File.Copy(Path.Combine(folder, "CyviNor.Orchestrator"), Path.Combine(folder, name), true);
        return name;
    }

    private sealed class TestConfiguration : IProductConfiguration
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

    private sealed class NoTelemetry : ITelemetryService
    {
        public void AddBreadcrumbs(string message, TelemetryLevel telemetryLevel = TelemetryLevel.Info) { }
        public void RecordEvent(string eventName, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, TelemetryLevel telemetryLevel = TelemetryLevel.Info) { }
        public void RecordException(Exception ex, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null) { }
        public void RecordMessage(string message, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, TelemetryLevel telemetryLevel = TelemetryLevel.Info, IReadOnlyList<string> fingerprint = null) { }
        public void RecordMeasurements(string name, double value, TelemetryMeasurementUnit measurementUnit, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, string operation = "performance") { }
        public void RecordMultipleMeasurements(string transactionName, IDictionary<string, double> measurements, TelemetryMeasurementUnit measurementUnit, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, string operation = "performance") { }
    }
}
