/*
 * Tray icon strategy for when threat protection is unavailable or switched off entirely: both icon
 * and tooltip follow only the VPN connection status, with no threat protection line.
 */
using System;
using MELVINIX.Core.Model;

namespace MELVINIX.Core.Strategies.SystemTrayIcon;

public sealed class NoThreatProtectionStrategy : TrayIconStrategyBase
{
    private const string ConnectingIcon = "ConnectingIcon";
    private const string ConnectedIcon = "ConnectedIcon";

    public override int Priority => 2;

    // Condition: Show when threat protection is NOT enabled
    public override bool CanResolve(TrayIconContext trayIconContext)
    {
        if (trayIconContext == null) throw new ArgumentNullException(nameof(trayIconContext));
        // With access, a setting that is not None but lacks WebProtection matches neither this nor
        // ThreatProtectionStrategy; only DefaultFallbackStrategy's CanResolve still returns true.
        return !trayIconContext.HasThreatProtectionAccess ||
               trayIconContext.CurrentThreatProtectionSetting == CyviNor.Enums.ThreatProtectionSettingsType.None;
    }

    protected override string GetTooltipText(TrayIconContext trayIconContext)
    {
        var statusText = trayIconContext.CurrentConnectionStatus switch
        {
            VpnSDK.Enums.ConnectionStatus.Connected =>
                Assets.Strings.Connected + CyviNor.Utils.LocationToStringFormatter.GetDisplayLocation(trayIconContext.CurrentLocation),
            VpnSDK.Enums.ConnectionStatus.Connecting =>
                Assets.Strings.ConnectingToVPN,
            _ => Assets.Strings.NotConnectedToVPN
        };
        // Unlike the base tooltip, no threat protection on/off line is appended.
        return Assets.Strings.AppNameAlias + ":" + Environment.NewLine + statusText;
    }

    protected override string GetIconKey(TrayIconContext trayIconContext)
    {
        // Statuses other than Connected and Connecting, Disconnected included, map to the shared
        // DefaultDisconnectedIcon key.
        return trayIconContext.CurrentConnectionStatus switch
        {
            VpnSDK.Enums.ConnectionStatus.Connected => ConnectedIcon,
            VpnSDK.Enums.ConnectionStatus.Connecting => ConnectingIcon,
            _ => DefaultDisconnectedIcon
        };
    }
}
