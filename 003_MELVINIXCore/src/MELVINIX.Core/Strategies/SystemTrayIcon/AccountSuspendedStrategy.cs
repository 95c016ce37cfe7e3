/*
 * Tray icon strategy that shows a fixed account-suspended icon whenever the account status is
 * Suspended or Closed, and uses the base class tooltip.
 */
using System;
using MELVINIX.Core.Model;
using VpnSDK.Enums;

namespace MELVINIX.Core.Strategies.SystemTrayIcon;

public sealed class AccountSuspendedStrategy : TrayIconStrategyBase
{
    private const string AccountSuspendedIcon = "AccountSuspendedIcon";

    /// <summary>
    /// Priority 1 sits between KillSwitchStrategy (0) and NoThreatProtectionStrategy (2).
    /// </summary>
    public override int Priority => 1;

    public override bool CanResolve(TrayIconContext trayIconContext)
    {
        if (trayIconContext == null) throw new ArgumentNullException(nameof(trayIconContext));
        return trayIconContext.CurrentAccountStatus is AccountStatus.Suspended or AccountStatus.Closed;
    }

    protected override string GetIconKey(TrayIconContext trayIconContext)
        => AccountSuspendedIcon;
}
