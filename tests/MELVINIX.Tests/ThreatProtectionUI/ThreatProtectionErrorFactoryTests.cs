using System.Runtime.CompilerServices;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Models;
using MELVINIX.Core.Modules.ThreatProtection.ErrorProvider;
using MELVINIX.Orchestrator.Core.Services;
using MELVINIX.ThreatProtection.Enums;
using Xunit;
using static MELVINIX.Tests.ThreatProtectionUI.ThreatProtectionUITestKit;

namespace MELVINIX.Tests.ThreatProtectionUI;

// The error screen asks the factory for an error of a source; the factory hands the code to that source's provider.
public class ThreatProtectionErrorFactoryTests
{
    [Fact]
    public void TheSourcesTheErrorScreenAsksFor_AreServedByTheirProviders()
    {
        var factory = new ThreatProtectionErrorFactory(new ErrorProvider[] { InstallerErrors(), AgentErrors() });

        // Each provider is reached (no "no provider registered") and takes its own kind of code only.
        var installer = Assert.Throws<ArgumentException>(() => factory.GetError(ErrorSource.ManagedProduct, AgentServiceErrorCodes.AgentSdkFailure));
        Assert.Contains(nameof(ErrorSource.ManagedProduct), installer.Message);
        var agent = Assert.Throws<ArgumentException>(() => factory.GetError(ErrorSource.AgentService, InstallerExitCode.DiskFull, RequestAction.Install));
        Assert.Contains(nameof(ErrorSource.AgentService), agent.Message);
    }

    [Fact]
    public void ASourceWithoutProvider_IsReportedAsMissing()
    {
        var factory = new ThreatProtectionErrorFactory(new ErrorProvider[] { InstallerErrors() });

        Assert.Throws<InvalidOperationException>(() => factory.GetError(ErrorSource.AgentService, AgentServiceErrorCodes.AgentSdkFailure));
    }

    [Fact]
    public void AFactoryWithoutProviders_IsRefused()
    {
        Assert.Throws<ArgumentException>(() => new ThreatProtectionErrorFactory(Array.Empty<ErrorProvider>()));
    }

    [WindowsDesktopFact]
    public void AnInstallerError_IsDescribedByItsCodeAndRequest()
    {
        var factory = new ThreatProtectionErrorFactory(new ErrorProvider[] { InstallerErrors(), AgentErrors() });

        var diskFull = factory.GetError(ErrorSource.ManagedProduct, InstallerExitCode.DiskFull, RequestAction.Install);
        var serviceStopped = factory.GetError(ErrorSource.ManagedProduct, InstallerExitCode.ServiceStopped, (RequestAction?)null);
        var unmapped = factory.GetError(ErrorSource.ManagedProduct, InstallerExitCode.OrchestratorCrash, RequestAction.Update);

        Assert.Equal(("NotEnoughSpaceError", "NotEnoughSpaceErrorAction"), (diskFull.TitleKey, diskFull.DescriptionKey));
        Assert.Equal("Install", Assert.Single(diskFull.Actions).LabelKey);
        Assert.Equal(("ServiceStoppedError", "RestartThreatProtectionPro"), (serviceStopped.TitleKey, Assert.Single(serviceStopped.Actions).LabelKey));
        Assert.Equal(("ErrorInstallingThreatProtection", "PleaseContactSupport"), (unmapped.TitleKey, unmapped.DescriptionKey));
        Assert.Equal("ContactSupport", Assert.Single(unmapped.Actions).LabelKey);
    }

    private static ErrorProvider InstallerErrors() => new ManagedProductErrorProvider(new NoProducts(), Logs, new ErrorActionHandler(Logs));

    // The agent's provider needs the agent connection (on WPF's dispatcher) and the shell to be built; routing a code
    // that is not the agent's is decided before either is used.
    private static ErrorProvider AgentErrors() => (ErrorProvider)RuntimeHelpers.GetUninitializedObject(typeof(AgentErrorProvider));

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

