using System.Text;
using System.Windows.Media;
using MELVINIX.Assets;
using MELVINIX.Core.Model;
using CyviNor.Enums;

namespace MELVINIX.Core.Strategies.SystemTrayIcon;

/// <summary>
/// Subclasses supply Priority and CanResolve and may override the icon key and tooltip.
/// </summary>
public abstract class TrayIconStrategyBase
{
    protected const string DefaultDisconnectedIcon = "DisconnectedIcon";

    public abstract int Priority { get; }

    /// <summary>
    /// Determines if this strategy is applicable for the given context.
    /// </summary>
    public abstract bool CanResolve(TrayIconContext trayIconContext);

    /// <summary>
    /// Resolves the tray icon and tooltip based on the context.
    /// This method uses the virtual methods to generate the final output.
    /// </summary>
    public virtual (ImageSource icon, string tooltip) Resolve(TrayIconContext trayIconContext)
    {
        // Resolve does not call CanResolve, so the caller must check applicability first.
        string iconKey = GetIconKey(trayIconContext);
        string tooltip = GetTooltipText(trayIconContext);
        
        // Icon keys are application resource names, so the constants must match resource keys
        // defined in the application.
        var icon = UILib.Utils.ResourceHelper.GetApplicationResource<ImageSource>(iconKey);
        return (icon, tooltip);
    }

    /// <summary>
    /// Gets the tray icon resource key based on the context. This is the virtual function.
    /// </summary>
    protected virtual string GetIconKey(TrayIconContext trayIconContext)
    {
        // This should return the base fallback key, NOT any strategy-specific one.
        return DefaultDisconnectedIcon;
    }

    /// <summary>
    /// Generates the tooltip text based on the context. This is the virtual function.
    /// </summary>
    protected virtual string GetTooltipText(TrayIconContext trayIconContext)
    {
        // Always says "not connected" whatever the status. The three lines are app alias,
        // not-connected text, and protection on or off.
        var tooltipBuilder =
            new StringBuilder()
                .AppendLine($"{Strings.AppNameAlias}:")
                .AppendLine($"{Strings.NotConnectedToVPN}")
                .Append(trayIconContext.CurrentThreatProtectionSetting.HasFlag(ThreatProtectionSettingsType.WebProtection)
                    ? $"{Strings.ThreatProtectionIsOn}"
                    : $"{Strings.ThreatProtectionIsOff}");

        return tooltipBuilder.ToString();
    }
}
