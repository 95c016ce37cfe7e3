/*
 * Catch-all tray icon strategy: CanResolve accepts any non-null context, the icon is always the
 * disconnected one, and the base tooltip always reads not connected.
 */
using System;
using MELVINIX.Core.Model;
using MELVINIX.Core.Strategies.SystemTrayIcon;

namespace MELVINIX.Core.Strategies.SystemTrayIcon;

public sealed class DefaultFallbackStrategy : TrayIconStrategyBase
{
    public override int Priority => int.MaxValue; // Always runs last

    public override bool CanResolve( TrayIconContext trayIconContext)
    {
        if (trayIconContext == null) throw new ArgumentNullException(nameof(trayIconContext));
        return true; // Always resolves
    }


    protected override string GetIconKey(TrayIconContext trayIconContext)
        => DefaultDisconnectedIcon;
}
