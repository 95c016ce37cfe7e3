using CyviNor.Modules.Account.ViewModels;
using CyviNor.Services;
using MELVINIX.Assets;
using MELVINIX.Common.Abstractions;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Settings;
using Prism.Events;
using VpnSDK;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using Xunit;
using static MELVINIX.Tests.LinkChecker.LinkCheckerTestKit;
using static MELVINIX.Tests.Waiting;

namespace MELVINIX.Tests.Account;

/// <summary>
/// The account page (AccountViewModel with the program's UserAccountService) for the account the VpnSDK stand-in signs in.
/// </summary>
public class AccountPageTests
{
    static AccountPageTests()
    {
        ApplicationHelper.Initialize(new TestApplicationInfo());
    }

    [WindowsDesktopFact]
    public async Task PaidSubscription_ShowsActiveAndItsRenewalDate()
    {
        DateTime expiry = DateTime.UtcNow.AddDays(30);
        var (page, _, _) = await OpenAsync(new StandInAccount { SubscriptionExpiry = expiry });

        Assert.Equal("tester@example.test", page.Email);
        Assert.Equal(Strings.Active, page.AccountStatus);
        Assert.Equal(AccountStatus.Active, page.Tier);
        Assert.Equal(expiry, page.RenewalDate);
        Assert.NotEqual(Strings.Unknown, page.RenewalDateFormatted);
    }

    [WindowsDesktopFact]
    public async Task UnpaidUser_ShowsExpired()
    {
        var (page, _, _) = await OpenAsync(new StandInAccount());

        Assert.Equal(Strings.Expired, page.AccountStatus);
        Assert.Null(page.RenewalDate);
        Assert.Equal(Strings.Unknown, page.RenewalDateFormatted);
    }

    [WindowsDesktopFact]
    public async Task LapsedSubscription_ShowsExpiredWithTheDateItEnded()
    {
        DateTime expiry = DateTime.UtcNow.AddDays(-1);
        var (page, _, _) = await OpenAsync(new StandInAccount { SubscriptionExpiry = expiry });

        Assert.Equal(Strings.Expired, page.AccountStatus);
        Assert.Equal(AccountStatus.Cancelled, page.Tier);
        Assert.Equal(expiry, page.RenewalDate);
    }

    [WindowsDesktopFact]
    public async Task LogOut_SignsOutAndEmptiesThePage()
    {
        var (page, sdk, telemetry) = await OpenAsync(new StandInAccount { SubscriptionExpiry = DateTime.UtcNow.AddDays(30) });
        Assert.True(page.LogoutCommand.CanExecute());

        page.LogoutCommand.Execute();
        await WaitUntilAsync(() => telemetry.Events.Any(e => e.Name == "Logout"));

        Assert.Null(sdk.User);
        Assert.Equal(string.Empty, page.Email);
        Assert.Equal(Strings.Unknown, page.AccountStatus);
        Assert.False(page.LogoutCommand.CanExecute());
        Assert.Equal("Account Screen", telemetry.Events.Single(e => e.Name == "Logout").Tags["from_screen"]);
    }

    private static async Task<(AccountViewModel Page, ISDKInternal Sdk, RecordingTelemetry Telemetry)> OpenAsync(StandInAccount account)
    {
        ISDKInternal sdk = new SDKBuilder<ISDKInternal>()
            .SetApiBaseUrl(new UrlSettings().ApiUrls)
            .SetLoggerProviders(new[] { Logs })
            .Create();
        ((StandInSdk)sdk).SetAccount(account);

        var telemetry = new RecordingTelemetry();
        AppSettingsManager settings = Settings();
        var accountService = new UserAccountService(sdk, new RecordingDialogs(), settings, new EventAggregator(), Logs, telemetry);
        var page = new AccountViewModel(sdk, settings, accountService, Logs, telemetry);

        await sdk.Login("tester@example.test", "secret");
        return (page, sdk, telemetry);
    }

    private sealed class TestApplicationInfo : IApplicationInfoProvider
    {
        public string ApplicationName => Strings.ApplicationName;
        public string AppDirectoryName => "Tests";
        public string Company => "MELVINIX";
        public string ThreatProtectionAppName => Strings.ThreatProtectionAppName;
    }
}
