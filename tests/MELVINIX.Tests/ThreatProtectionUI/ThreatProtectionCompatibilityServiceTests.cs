using CyviNor.Services;
using MELVINIX.Common.Abstractions;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Common.Models;
using MELVINIX.Core.Modules.ThreatProtection.Service;
using MELVINIX.Orchestrator.Core.Events;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static MELVINIX.Tests.ThreatProtectionUI.ThreatProtectionUITestKit;

namespace MELVINIX.Tests.ThreatProtectionUI;

// At start the program checks that the installed agent is not older than this build needs (MinimumAgentVersion).
// The check reads the product's record from the Windows registry, so these tests run on Windows.
public class ThreatProtectionCompatibilityServiceTests
{
    private const string MinimumAgentVersion = "2.0.0";

    [WindowsDesktopTheory]
    [InlineData("1.5.0", true)]
    [InlineData("2.1.0", false)]
    public async Task AfterAFailedAgentUpdate_AnAgentBelowTheMinimumKeepsTheAgentScreensLocked(string installedVersion, bool locked)
    {
        AppSettingsManager settings = Settings(agentUpdateFailed: true);
        var service = Service(settings, installedVersion);

        await service.InitializeAsync();

        Assert.Equal(locked, service.IsAgentUpdateFailed);
        Assert.Equal(locked, settings.Settings.ThreatProtection.AgentUpdateFailed);
    }

    [WindowsDesktopFact]
    public async Task WithoutAFailedUpdate_AnAgentBelowTheMinimumIsOnlyRecorded()
    {
        AppSettingsManager settings = Settings(agentUpdateFailed: false);
        var service = Service(settings, "1.5.0");

        await service.InitializeAsync();

        Assert.False(service.IsAgentUpdateFailed);
        Assert.Equal("1.5.0|" + MinimumAgentVersion, settings.Settings.ThreatProtection.ObservedIncompatibleAgentVersions);
    }

    private static AppSettingsManager Settings(bool agentUpdateFailed)
    {
        ApplicationHelper.Initialize(new TestApplicationInfo());
        AppSettingsManager settings = AppSettingsManager.GetInstance(NullLogger.Instance);
        settings.Settings.ThreatProtection.MinimumAgentVersion = MinimumAgentVersion;
        settings.Settings.ThreatProtection.AgentUpdateFailed = agentUpdateFailed;
        settings.Settings.ThreatProtection.ObservedIncompatibleAgentVersions = null;
        return settings;
    }

    private static ThreatProtectionCompatibilityService Service(AppSettingsManager settings, string installedVersion)
    {
        return new ThreatProtectionCompatibilityService(new NoProducts(), new InstalledAgent(installedVersion), new ManagedProductRegistry(Logs),
            settings, new RecordingTelemetry(), Logs);
    }

    private sealed class TestApplicationInfo : IApplicationInfoProvider
    {
        public string ApplicationName => "MELVINIX";
        public string AppDirectoryName => "Tests";
        public string Company => "MELVINIX Tests";
        public string ThreatProtectionAppName => "MELVINIX Tests Threat Protection";
    }

    // The orchestrator's live view of the product: installed, at the given version.
    private sealed class InstalledAgent(string version) : IManagedProductStatusService
    {
        public event EventHandler<ProductStatusChangedEventArgs> StatusChanged { add { } remove { } }

        public ProductStatusInfo GetCurrentStatus(ProductAccess productAccess) => null;

        public Task<InstallationStatus> GetInstallationStatusAsync(ProductAccess productAccess, CancellationToken cancellationToken = default)
            => Task.FromResult(new InstallationStatus { IsInstalled = true, Status = InstallationStatusType.Installed, Version = version });

        public void UpdateProductStatus(ProductAccess productAccess, InstallationStatusType status, InstallerExitCode exitCode = InstallerExitCode.Success,
            string errorMessage = null, RequestAction? action = null, string version = null)
        {
        }

        public void Dispose()
        {
        }
    }

    private sealed class NoProducts : IManagedProductService
    {
        public void StartUserEntitlementManagementAsync(IReadOnlyDictionary<ProductAccess, IProductContext> productContexts = null)
        {
        }

        public Task<bool> InstallProductAsync(ProductAccess productAccess, CancellationToken cancellationToken = default) => Task.FromResult(false);

        public Task<bool> UpdateProductAsync(ProductAccess productAccess, string updateUrl, CancellationToken cancellationToken = default) => Task.FromResult(false);

        public Task<bool> UninstallProductAsync(ProductAccess productAccess, CancellationToken cancellationToken = default) => Task.FromResult(false);

        public void Dispose()
        {
        }
    }
}
