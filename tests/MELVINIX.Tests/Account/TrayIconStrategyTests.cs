using System.Reflection;
using CyviNor.Enums;
using MELVINIX.Assets;
using MELVINIX.Core.Model;
using MELVINIX.Core.Strategies.SystemTrayIcon;
using VpnSDK.DTO;
using VpnSDK.Enums;
using Xunit;

namespace MELVINIX.Tests.Account;

/// <summary>
/// The tray icon strategies the program registers: which state each takes, and the icon key and tooltip it gives it.
/// The key and tooltip are read through the strategy's own GetIconKey and GetTooltipText (Resolve then looks the key up
/// as a WPF ImageSource, which cannot load here).
/// </summary>
public class TrayIconStrategyTests
{
    private static readonly TrayIconStrategyBase[] Strategies =
    {
        new DefaultFallbackStrategy(),
        new ThreatProtectionStrategy(),
        new NoThreatProtectionStrategy(),
        new AccountSuspendedStrategy(),
        new KillSwitchStrategy()
    };

    private static readonly NetworkGeolocation Oslo = new() { City = "Oslo", Country = "Norway" };

    [Fact]
    public void TrayFollowsTheConnection_ConnectingConnectedDisconnected()
    {
        var context = new TrayIconContext();
        context.Update(currentProtection: ThreatProtectionSettingsType.None, threatProtectionAccess: false, internetKilled: false);

        context.Update(currentConnectionStatus: ConnectionStatus.Connecting);
        context.Update(OperationStatus.Running, null);
        var (strategy, icon, tooltip) = Pick(context);
        Assert.IsType<NoThreatProtectionStrategy>(strategy);
        Assert.Equal("ConnectingIcon", icon);
        Assert.Equal($"{Strings.AppNameAlias}:{Environment.NewLine}{Strings.ConnectingToVPN}", tooltip);

        context.Update(currentConnectionStatus: ConnectionStatus.Connected);
        context.Update(OperationStatus.Success, Oslo);
        (strategy, icon, tooltip) = Pick(context);
        Assert.IsType<NoThreatProtectionStrategy>(strategy);
        Assert.Equal("ConnectedIcon", icon);
        Assert.Equal($"{Strings.AppNameAlias}:{Environment.NewLine}{Strings.Connected} to Oslo, Norway", tooltip);

        context.Update(currentConnectionStatus: ConnectionStatus.Disconnected);
        (strategy, icon, tooltip) = Pick(context);
        Assert.IsType<NoThreatProtectionStrategy>(strategy);
        Assert.Equal("DisconnectedIcon", icon);
        Assert.Equal($"{Strings.AppNameAlias}:{Environment.NewLine}{Strings.NotConnectedToVPN}", tooltip);
    }

    [Fact]
    public void KillSwitch_TakesTheBlockedInternetFirst_AndDeclinesOtherwise()
    {
        var killed = Context(ConnectionStatus.Disconnected, internetKilled: true, accountStatus: AccountStatus.Suspended);
        var (strategy, icon, tooltip) = Pick(killed);

        Assert.IsType<KillSwitchStrategy>(strategy);
        Assert.Equal("KillSwitchIcon", icon);
        Assert.Equal($"{Strings.AppNameAlias}:{Environment.NewLine}{Strings.NotConnectedToVPN}", tooltip);

        var withThreatProtection = Context(ConnectionStatus.Disconnected, threatProtectionAccess: true,
            protection: ThreatProtectionSettingsType.WebProtection, internetKilled: true);
        Assert.EndsWith(Environment.NewLine + Strings.ThreatProtectionIsOn, Tooltip(new KillSwitchStrategy(), withThreatProtection));

        Assert.False(new KillSwitchStrategy().CanResolve(Context(ConnectionStatus.Disconnected)));
        Assert.False(new KillSwitchStrategy().CanResolve(Context(ConnectionStatus.Connected)));
    }

    [Theory]
    [InlineData(AccountStatus.Suspended)]
    [InlineData(AccountStatus.Closed)]
    public void AccountSuspended_TakesTheStatusesTheAccountServiceRaises(AccountStatus status)
    {
        var (strategy, icon, tooltip) = Pick(Context(ConnectionStatus.Disconnected, accountStatus: status));

        Assert.IsType<AccountSuspendedStrategy>(strategy);
        Assert.Equal("AccountSuspendedIcon", icon);
        Assert.Contains(Strings.NotConnectedToVPN, tooltip);
    }

    [Theory]
    [InlineData(null)]
    [InlineData(AccountStatus.Active)]
    [InlineData(AccountStatus.Cancelled)]
    [InlineData(AccountStatus.Unknown)]
    public void AccountSuspended_DeclinesOtherAccounts(AccountStatus? status)
    {
        Assert.False(new AccountSuspendedStrategy().CanResolve(Context(ConnectionStatus.Connected, accountStatus: status)));
    }

    [Fact]
    public void ThreatProtectionOn_ShowsItInTheIconAndTooltip()
    {
        var connected = Context(ConnectionStatus.Connected, threatProtectionAccess: true, protection: ThreatProtectionSettingsType.WebProtection);
        connected.Update(OperationStatus.Success, Oslo);
        var (strategy, icon, tooltip) = Pick(connected);

        Assert.IsType<ThreatProtectionStrategy>(strategy);
        Assert.Equal("ConnectedIcon", icon);
        Assert.Equal($"{Strings.AppNameAlias}:{Environment.NewLine}{Strings.Connected} to Oslo, Norway{Environment.NewLine}{Strings.ThreatProtectionIsOn}", tooltip);
        Assert.False(new NoThreatProtectionStrategy().CanResolve(connected));

        // Protected without the VPN: the partial icon.
        var disconnected = Context(ConnectionStatus.Disconnected, threatProtectionAccess: true, protection: ThreatProtectionSettingsType.WebProtection);
        (strategy, icon, tooltip) = Pick(disconnected);
        Assert.IsType<ThreatProtectionStrategy>(strategy);
        Assert.Equal("PartiallyConnectedIcon", icon);
        Assert.Equal($"{Strings.AppNameAlias}:{Environment.NewLine}{Strings.NotConnectedToVPN}{Environment.NewLine}{Strings.ThreatProtectionIsOn}", tooltip);
    }

    [Fact]
    public void ThreatProtectionPartlyOn_IsNotReportedAsOn()
    {
        var context = Context(ConnectionStatus.Connected, threatProtectionAccess: true, protection: ThreatProtectionSettingsType.AdBlocking);
        var (strategy, icon, tooltip) = Pick(context);

        Assert.IsType<ThreatProtectionStrategy>(strategy);
        Assert.Equal("PartiallyConnectedIcon", icon);
        Assert.EndsWith(Strings.ThreatProtectionIsOff, tooltip);
    }

    [Fact]
    public void ThreatProtectionOff_LeavesTheTrayToTheVpnState()
    {
        var switchedOff = Context(ConnectionStatus.Connected, threatProtectionAccess: true, protection: ThreatProtectionSettingsType.None);
        var withoutAccess = Context(ConnectionStatus.Connected, threatProtectionAccess: false, protection: ThreatProtectionSettingsType.WebProtection);

        foreach (var context in new[] { switchedOff, withoutAccess })
        {
            var (strategy, icon, tooltip) = Pick(context);
            Assert.IsType<NoThreatProtectionStrategy>(strategy);
            Assert.Equal("ConnectedIcon", icon);
            Assert.DoesNotContain(Strings.ThreatProtectionIsOn, tooltip);
            Assert.DoesNotContain(Strings.ThreatProtectionIsOff, tooltip);
            Assert.False(new ThreatProtectionStrategy().CanResolve(context));
        }
    }

    [Fact]
    public void Fallback_TakesWhatNoOtherStrategyTakes()
    {
        // Device protection on, web protection off: neither threat-protection strategy takes it.
        var context = Context(ConnectionStatus.Connected, threatProtectionAccess: true, protection: ThreatProtectionSettingsType.DeviceProtection);
        var (strategy, icon, tooltip) = Pick(context);

        Assert.IsType<DefaultFallbackStrategy>(strategy);
        Assert.Equal("DisconnectedIcon", icon);
        Assert.EndsWith(Strings.ThreatProtectionIsOff, tooltip);
    }

    private static TrayIconContext Context(ConnectionStatus status, bool threatProtectionAccess = false,
        ThreatProtectionSettingsType protection = ThreatProtectionSettingsType.None, bool internetKilled = false, AccountStatus? accountStatus = null)
    {
        var context = new TrayIconContext();
        context.Update(currentProtection: protection, accountStatus: accountStatus, internetKilled: internetKilled,
            currentConnectionStatus: status, threatProtectionAccess: threatProtectionAccess);
        return context;
    }

    /// <summary>
    /// The strategy SystemTrayIconProvider uses: the first by priority that takes the state.
    /// </summary>
    private static (TrayIconStrategyBase Strategy, string Icon, string Tooltip) Pick(TrayIconContext context)
    {
        var strategy = Strategies.OrderBy(s => s.Priority).First(s => s.CanResolve(context));
        return (strategy, IconKey(strategy, context), Tooltip(strategy, context));
    }

    private static string IconKey(TrayIconStrategyBase strategy, TrayIconContext context) => Call(strategy, "GetIconKey", context);

    private static string Tooltip(TrayIconStrategyBase strategy, TrayIconContext context) => Call(strategy, "GetTooltipText", context);

    private static string Call(TrayIconStrategyBase strategy, string method, TrayIconContext context)
    {
        var info = typeof(TrayIconStrategyBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
        return (string)info.Invoke(strategy, new object[] { context });
    }
}
