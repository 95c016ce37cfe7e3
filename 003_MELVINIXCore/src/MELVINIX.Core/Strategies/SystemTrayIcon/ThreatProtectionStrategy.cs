/*
 * Tray icon strategy for users with threat protection access whose setting includes the
 * WebProtection flag. It overrides both the tooltip, built line by line with a StringBuilder, and
 * the icon key, which combines connection status with the WebProtection flag. Resolve in the base
 * class then looks the key up as an application resource.
 */
using System;
using System.Text;
using MELVINIX.Core.Model;

namespace MELVINIX.Core.Strategies.SystemTrayIcon;

/// <summary>
/// Handles system tray icon logic when threat protection is enabled.
/// </summary>
public sealed class ThreatProtectionStrategy : TrayIconStrategyBase
{
    # region private strings

    private const string ConnectingIcon = "ConnectingIcon";
    private const string ConnectedIcon = "ConnectedIcon";
    private const string PartiallyConnectedIcon = "PartiallyConnectedIcon";

    # endregion

    /// <summary>
    /// Priority 3 is the largest value among these strategies, apart from the fallback's
    /// int.MaxValue.
    /// </summary>
    public override int Priority => 3;

    /// <summary>
    /// Determines if this strategy applies when threat protection is enabled.
    /// </summary>
    public override bool CanResolve(TrayIconContext trayIconContext)
    {
        if (trayIconContext == null) throw new ArgumentNullException(nameof(trayIconContext));
        // The bitwise test matches any combination that includes WebProtection, so WebProtection
        // plus other flags still resolves here.
        return trayIconContext.HasThreatProtectionAccess &&
               (trayIconContext.CurrentThreatProtectionSetting & CyviNor.Enums.ThreatProtectionSettingsType.WebProtection) != 0;
    }

    /// <summary>
    /// Generates tooltip text when threat protection is enabled.
    /// </summary>
    protected override string GetTooltipText(TrayIconContext trayIconContext)
    {
        var tooltipBuilder = new StringBuilder();
        tooltipBuilder.AppendLine($"{Assets.Strings.AppNameAlias}:");

        switch (trayIconContext.CurrentConnectionStatus)
        {
            case VpnSDK.Enums.ConnectionStatus.Connected:
                tooltipBuilder.Append($"{Assets.Strings.Connected}");
                // Append followed by AppendLine keeps the connected text and the location on one
                // line before the newline.
                tooltipBuilder.AppendLine(CyviNor.Utils.LocationToStringFormatter.GetDisplayLocation(
                    trayIconContext.CurrentLocation));
                break;

            case VpnSDK.Enums.ConnectionStatus.Connecting:
                tooltipBuilder.AppendLine($"{Assets.Strings.ConnectingToVPN}");
                break;

            case VpnSDK.Enums.ConnectionStatus.Disconnected:
            default:
                tooltipBuilder.AppendLine($"{Assets.Strings.NotConnectedToVPN}");
                break;
        }

        // No trailing newline, so the threat protection status is the last line. Example when
        // connected: "Alias:", then Connected plus the location, then the threat-on text.
        tooltipBuilder.Append(trayIconContext.CurrentThreatProtectionSetting
            .HasFlag(CyviNor.Enums.ThreatProtectionSettingsType.WebProtection)
            ? Assets.Strings.ThreatProtectionIsOn
            : Assets.Strings.ThreatProtectionIsOff);

        return tooltipBuilder.ToString();
    }

    /// <summary>
    /// Determines the appropriate tray icon when threat protection is enabled.
    /// </summary>
    protected override string GetIconKey(TrayIconContext trayIconContext)
    {
        // After CanResolve has succeeded the flag is set, so Connected gives ConnectedIcon and
        // Disconnected gives PartiallyConnectedIcon; the other branches matter only if Resolve is
        // called without CanResolve.
        return trayIconContext.CurrentConnectionStatus switch
        {
            VpnSDK.Enums.ConnectionStatus.Connected =>
                trayIconContext.CurrentThreatProtectionSetting.HasFlag(CyviNor.Enums.ThreatProtectionSettingsType.WebProtection)
                    ? ConnectedIcon
                    : PartiallyConnectedIcon,
            VpnSDK.Enums.ConnectionStatus.Connecting => ConnectingIcon,
            _ =>
                trayIconContext.CurrentThreatProtectionSetting.HasFlag(CyviNor.Enums.ThreatProtectionSettingsType.WebProtection)
                    ? PartiallyConnectedIcon
                    : DefaultDisconnectedIcon
        };
    }
}
