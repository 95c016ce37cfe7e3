using CyviNor.Enums;
using CyviNor.ViewModels.Services;
using Prism.Events;
using VpnSDK.Common.Enums;
using VpnSDK.DTO;
using Xunit;
using static MELVINIX.Tests.LinkChecker.LinkCheckerTestKit;
using static MELVINIX.Tests.Waiting;

namespace MELVINIX.Tests.LinkChecker;

/// <summary>
/// LinkCheckerService: the URL goes to the SDK's link analysis (the stand-in judges it) and the verdict is published.
/// </summary>
public class LinkCheckerServiceTests
{
    private static (LinkCheckerService Service, List<LinkAnalysisResult> Results, List<(ScreenType, NavigationItemNotificationState)> Badges, RecordingTelemetry Telemetry)
        Create(VpnSDK.Interfaces.ISDKInternal sdk)
    {
        var aggregator = new EventAggregator();
        var results = new List<LinkAnalysisResult>();
        var badges = new List<(ScreenType, NavigationItemNotificationState)>();
        aggregator.GetEvent<PubSubEvent<LinkAnalysisResult>>().Subscribe(results.Add);
        aggregator.GetEvent<PubSubEvent<(ScreenType, NavigationItemNotificationState)>>().Subscribe(badges.Add);
        var telemetry = new RecordingTelemetry();
        var service = new LinkCheckerService(sdk, aggregator, new RecordingDialogs(), new NarratorService(aggregator, Logs), Logs, telemetry, new RecordingRegions(), Settings());
        return (service, results, badges, telemetry);
    }

    [WindowsDesktopFact]
    public async Task CheckLink_PublishesTheVerdictOfTheAnalysis()
    {
        var (service, results, badges, telemetry) = Create(await SignedInSdkAsync());

        service.URI = "http://phishing.example.test/login";
        Assert.True(service.CheckLinkCommand.CanExecute());
        service.CheckLinkCommand.Execute();
        await WaitUntilAsync(() => results.Count == 1);

        Assert.Equal(LinkRiskLevel.Harmful, results[0].Verdict);
        Assert.Equal("http://phishing.example.test/login", results[0].OriginalUrl);
        Assert.Contains("Phishing", results[0].Classification);
        Assert.Null(service.Error);
        Assert.Equal(string.Empty, service.URI);
        Assert.False(service.IsInProgress);
        Assert.Contains((ScreenType.SecurityTools, NavigationItemNotificationState.ShowUntilSelected), badges);
        Assert.Equal(new[] { "Initiated", "Succeed" }, telemetry.Events.Select(e => e.Tags["status"]));
    }

    [WindowsDesktopFact]
    public async Task CheckLink_OfAUrlTheApiCannotResolve_ReportsTheApiError()
    {
        var (service, results, _, telemetry) = Create(await SignedInSdkAsync());

        service.URI = "http://intranet/page";
        service.CheckLinkCommand.Execute();
        await WaitUntilAsync(() => service.Error != null);

        Assert.Empty(results);
        Assert.Equal("ErrorTitle", service.Error.Value.Key);
        Assert.Equal("UnableToResolveUrlError", service.Error.Value.Value.Key);
        Assert.False(service.HasInvalidUrl);
        Assert.Equal("GOOGLE_UNABLE_TO_RESOLVE_URL", telemetry.Events.Last().Tags["status"]);
    }

    [WindowsDesktopFact]
    public async Task CheckLink_OfTextThatIsNoUrl_IsRefusedBeforeTheApi()
    {
        var (service, results, _, telemetry) = Create(await SignedInSdkAsync());

        service.URI = "not a url";
        service.CheckLinkCommand.Execute();

        Assert.True(service.HasInvalidUrl);
        Assert.Equal("InvalidURLError", service.Error.Value.Value.Key);
        Assert.Empty(results);
        Assert.Empty(telemetry.Events);
    }
}
