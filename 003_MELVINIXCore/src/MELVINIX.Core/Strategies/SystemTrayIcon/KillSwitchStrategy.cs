/*
 * Tray icon strategy for when the context's IsInternetKilled flag is set. It shows the kill-switch
 * icon whatever the connection state, and builds a tooltip from the app name, a connection line
 * and, for users with threat protection access, an on/off line.
 */
using System;
using MELVINIX.Core.Model;

namespace MELVINIX.Core.Strategies.SystemTrayIcon;

public sealed class KillSwitchStrategy : TrayIconStrategyBase
{
    private const string KillSwitchIcon = "KillSwitchIcon";

    public override int Priority => 0;

    public override bool CanResolve(TrayIconContext trayIconContext)
    {
        if (trayIconContext == null) throw new ArgumentNullException(nameof(trayIconContext));

        return trayIconContext.IsInternetKilled;
    }

    protected override string GetIconKey(TrayIconContext trayIconContext)
        => KillSwitchIcon;

    protected override string GetTooltipText(TrayIconContext trayIconContext)
    {
        if (trayIconContext == null) throw new ArgumentNullException(nameof(trayIconContext));

        // Only Connected and Connecting get their own text; Disconnected and any other status fall
        // to the not-connected string.
        string connectionTitle = trayIconContext.CurrentConnectionStatus switch
        {
            VpnSDK.Enums.ConnectionStatus.Connected => FormatConnectedStatus(trayIconContext.CurrentLocation),
            VpnSDK.Enums.ConnectionStatus.Connecting => Assets.Strings.ConnectingToVPN,
            _ => Assets.Strings.NotConnectedToVPN
        };

        string threatProtectionText = GetThreatProtectionText(trayIconContext);

        // Example: connected, with access and WebProtection on, gives "Alias:", a newline,
        // Connected plus the location, a newline, then the threat-on text; without access the last
        // line is absent.
        return $"{Assets.Strings.AppNameAlias}:{Environment.NewLine}{connectionTitle}{threatProtectionText}";
    }

    private string FormatConnectedStatus(VpnSDK.DTO.NetworkGeolocation? location)
    {
        // A null location yields the plain connected text with no location suffix.
        return location == null
            ? Assets.Strings.Connected
            : Assets.Strings.Connected + CyviNor.Utils.LocationToStringFormatter.GetDisplayLocation(location);
    }

    private string GetThreatProtectionText(TrayIconContext context)
    {
        if (!context.HasThreatProtectionAccess) return string.Empty;

        string status = context.CurrentThreatProtectionSetting.HasFlag(CyviNor.Enums.ThreatProtectionSettingsType.WebProtection)
            ? Assets.Strings.ThreatProtectionIsOn
            : Assets.Strings.ThreatProtectionIsOff;
        return $"{Environment.NewLine}{status}";
    }
}
