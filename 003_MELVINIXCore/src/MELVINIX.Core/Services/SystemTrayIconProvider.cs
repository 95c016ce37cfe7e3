/*
 * Keeps the tray icon and tooltip in step with VPN, kill switch, location, product access, account
 * status and threat protection state. SDK events, account service events and event-aggregator
 * messages each update a shared TrayIconContext through UpdateIcon. UpdateIcon also refreshes the
 * kill-switch and entitlement flags, then debounces before resolving. Resolution asks the
 * strategies in ascending Priority order, and the first that can resolve the context sets the
 * bindable Icon and ToolTip.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Threading;
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Enums;
using MELVINIX.Core.Model;
using MELVINIX.Core.Strategies.SystemTrayIcon;
using CyviNor.Enums;
using CyviNor.Services;
using CyviNor.Settings;
using Microsoft.Extensions.Logging;
using Prism.Events;
using UILib.Utils;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace MELVINIX.Core.Services;

/// <summary>
/// Provides binding support for the system tray icon and tooltip
/// </summary>
public class SystemTrayIconProvider : BindableProperty
{
    /// <summary>
    /// Debounce window in milliseconds. Bursts of events within it produce a single icon
    /// resolution.
    /// </summary>
    private const int _updateIconDelay = 250;
    private readonly DebounceDispatcher _debounceIconUpdate = new DebounceDispatcher(DispatcherPriority.Normal);

    private readonly ISDKInternal _sdk;
    private readonly UserAccountService _userAccountService;
    private readonly ILogger _logger;
    private readonly List<TrayIconStrategyBase> _strategies;
    private TrayIconContext _trayIconContext;

    public SystemTrayIconProvider(
        ISDKInternal sdk,
        UserAccountService userAccountService,
        IEventAggregator eventAggregator,
        ILoggerProvider loggerProvider,
        IEnumerable<TrayIconStrategyBase> strategies)
    {
        ArgumentNullException.ThrowIfNull(sdk, nameof(sdk));
        ArgumentNullException.ThrowIfNull(userAccountService, nameof(userAccountService));
        ArgumentNullException.ThrowIfNull(eventAggregator, nameof(eventAggregator));
        ArgumentNullException.ThrowIfNull(loggerProvider, nameof(loggerProvider));
        _sdk = sdk;
        _userAccountService = userAccountService;
        _logger = loggerProvider.CreateLogger(nameof(SystemTrayIconProvider));
        // Ascending Priority sets the order of evaluation, and the last strategy in this list is
        // also the fallback in ResolveIconAndToolTip.
        _strategies = strategies.OrderBy(s => s.Priority).ToList();

        _sdk.PropertyChanged += SDKOnPropertyChanged;
        _sdk.VpnConnectionStatusChanged += OnVpnConnectionStatusChanged;
        _sdk.UserLocationStatusChanged += OnUserLocationStatusChanged;
        _userAccountService.ProductAccessChanged += OnProductAccessChanged;

        // Account status messages are delivered on the UI thread, where the bindable properties
        // are then updated.
        eventAggregator.GetEvent<PubSubEvent<AccountStatus?>>().Subscribe(HandleAccountStatusEvents, ThreadOption.UIThread);

        eventAggregator.GetEvent<PubSubEvent<(ThreatProtectionSettingsType threatProtectionStatus, OperationPhase currentPhase)>>()
            .Subscribe(eventData =>
            {
                // In-progress phases are ignored, so the icon reflects only the threat protection
                // setting that finished applying.
                if (eventData.currentPhase == OperationPhase.Completed)
                {
                    CheckThreatProtectionOn(eventData.threatProtectionStatus);
                }
            }, ThreadOption.UIThread);

        _trayIconContext = new TrayIconContext();
        // The first resolution runs at construction, before any event has arrived, using a default
        // context.
        UpdateIcon();
    }

    /// <summary>
    /// The current tray icon image source
    /// </summary>
    public ImageSource? Icon
    {
        get => Get<ImageSource?>();
        private set => Set(value);
    }

    /// <summary>
    /// The current tooltip text
    /// </summary>
    public string? ToolTip
    {
        get => Get<string?>();
        private set => Set(value);
    }

    private bool IsInternetKilled()
    {
        // Internet counts as cut off only when a kill switch mode is active and the VPN is not
        // connected.
        var hasKillSwitch = !_sdk.KillSwitch.Equals(KillSwitchType.Off);
        return hasKillSwitch && !_sdk.IsConnected;
    }

    private void UpdateIcon(Action? updateContext = null)
    {
        try
        {
            // The event-specific change is applied first. Update then sets the kill-switch flag
            // and reads WebProtection access from UserProducts, so those two values always come
            // from the live sources.
            updateContext?.Invoke();

            _trayIconContext.Update(internetKilled: IsInternetKilled(), threatProtectionAccess: _userAccountService.UserProducts.HasFlag(ProductAccess.WebProtection));

            // The delegate reads the shared context when it finally runs, so changes from all
            // events in the window are reflected together.
            _debounceIconUpdate.Debounce(_updateIconDelay, _ =>
            {
                var result = ResolveIconAndToolTip(_trayIconContext);
                Icon = result.icon;
                ToolTip = result.toolTip;
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update taskbar icon.");
        }
    }

    private void SDKOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.Equals(nameof(_sdk.KillSwitch)))
        {
            UpdateIcon();
        }
    }

    private void OnVpnConnectionStatusChanged(object? sender, ConnectionStatus previous, ConnectionStatus current)
    {
        // A repeated status does not trigger a new resolution.
        if (_trayIconContext?.CurrentConnectionStatus == current) return;

        UpdateIcon(() => _trayIconContext.Update(currentConnectionStatus: current));
    }

    private void OnProductAccessChanged(object? sender, ProductAccess e)
    {
        UpdateIcon(() => _trayIconContext.Update(threatProtectionAccess: e.HasFlag(ProductAccess.WebProtection)));
    }

    private void HandleAccountStatusEvents(AccountStatus? accountStatus)
    {
        UpdateIcon(() => _trayIconContext.Update(accountStatus: accountStatus));
    }

    private void CheckThreatProtectionOn(ThreatProtectionSettingsType currentThreatProtectionSetting)
    {
        UpdateIcon(() =>
        {
            _trayIconContext.Update(currentProtection: currentThreatProtectionSetting);
        });
    }

    private void OnUserLocationStatusChanged(object? sender, OperationStatus status, NetworkGeolocation? args)
    {
        UpdateIcon(() => _trayIconContext.Update(status, args));
    }

    private (ImageSource icon, string toolTip) ResolveIconAndToolTip(TrayIconContext trayIconContext)
    {
        try
        {
            foreach (var strategy in _strategies)
            {
                if (strategy.CanResolve(trayIconContext))
                {
                    return strategy.Resolve(trayIconContext);
                }
            }
            // When no strategy claims the context, the last one, with the highest Priority value,
            // resolves it anyway.
            return _strategies.Last().Resolve(trayIconContext); // fallback fail-safe in last strategy
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to resolve taskbar icon.");
            // The same fallback is used when a strategy throws, so the tray still gets an icon. A
            // throw from the last strategy itself escapes this method.
            return _strategies.Last().Resolve(trayIconContext); // fallback fail-safe in last strategy
        }
    }
}
