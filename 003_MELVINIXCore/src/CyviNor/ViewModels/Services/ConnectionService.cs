/*
 * Coordinates VPN connections for the view layer. UI commands and auto-connect triggers (sign-in,
 * untrusted networks, a dedicated IP refresh or its timeout) go through the internal
 * Connect(ConnectActionType, ...). That method drops any live tunnel, settles the destination and
 * calls the private Connect, which builds the protocol configurations and awaits SDK.Connect. The
 * reconnect loop and the TAP install retry call the private Connect directly. SDK events feed
 * state back in: status changes refresh command states and start reconnect attempts, and quantum
 * encryption and error events fill the PQC fields that each connect's telemetry flush reads and
 * clears. Connect failures are routed by exception type to handlers that log, record telemetry,
 * show dialogs and mostly end the reconnect loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MELVINIX.Assets;
using MELVINIX.Common.Extensions;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Model;
using MELVINIX.Core.Services.Telemetry;
using MELVINIX.Services.Dialogs.Dtos;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Controls;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Extensions;
using CyviNor.Model;
using CyviNor.Services;
using CyviNor.Settings;
using CyviNor.Utils;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Windows;
using UILib.Utils;
using VpnSDK;
using VpnSDK.Common.Enums;
using VpnSDK.Common.Settings;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Extensions;
using VpnSDK.Interfaces;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

#nullable enable

namespace CyviNor.ViewModels.Services;

/// <summary>
/// Derives from BindableBase so CurrentConnectionStatus, UserAccountStatus and IsInternetKilled can
/// notify bound views through SetProperty and RaisePropertyChanged.
/// </summary>
public class ConnectionService : BindableBase
{
    /// <summary>
    /// Reconnect delays grow as 2^attempt seconds up to this attempt count and are fixed at
    /// ReconnectFixedDelayPeriod seconds after it. Attempts 1 to 5 wait 2, 4, 8, 16 and 32 seconds,
    /// and attempt 6 onward waits 60 seconds.
    /// </summary>
    private const int ReconnectAttemptsWithFixedDelayAfter = 5;
    private const int ReconnectFixedDelayPeriod = 60;
    /// <summary>
    /// Key read from the confirmation dialog's result parameters; a true value turns off
    /// OnChangingLocationNotification so later location changes skip the prompt.
    /// </summary>
    private const string IsIgnoredOutParameter = "IsIgnored";
    /// <summary>
    /// Passed to the WireGuard configuration builder's EnablePqc on every connect; nothing else in
    /// this class changes it.
    /// </summary>
    private const bool UsePQC = true;

    private readonly ILogger _logger;
    private readonly AppSettingsManager _settingsManager;
    private readonly LocationService _locationService;
    private readonly IDialogService _dialogService;
    private readonly IEventAggregator _eventAggregator;
    private readonly AppCacheManager _appCacheManager;
    private readonly ITelemetryService _telemetryService;
    private readonly TelemetryTagProvider _telemetryTagProvider;

    /// <summary>
    /// Updated on every authentication event. Reconnect scheduling after a failed connect and
    /// auto-connect on untrusted networks both require it to be Authenticated.
    /// </summary>
    private AuthenticationStatus _authenticationState = AuthenticationStatus.NotAuthenticated;
    private AccountStatus? _userAccountStatus = null;
    private ConnectionStatus _currentConnectionStatus = ConnectionStatus.Disconnected;
    /// <summary>
    /// Re-entrancy guard for the internal Connect: a second call returns at once while this is
    /// true. It is cleared by that method's finally block, by CancelCommand and by a cancelled
    /// reconnect dialog.
    /// </summary>
    private bool _connecting = false;

    private DelegateCommand<object>? _disconnectCommand;
    private DelegateCommand? _cancelCommand;
    private DelegateCommand? _mainConnectCommand;
    private DelegateCommand<ILocationComponent>? _fastConnectCommand;
    private DelegateCommand? _gestureConnectCommand;
    private DelegateCommand<ILocationComponent>? _serverListConnectCommand;
    private DelegateCommand<ILocationComponent>? _dedicatedIpConnectCommand;
    private DelegateCommand<MapAnnotationPushPin>? _mapConnectCommand;
    private DelegateCommand<DoubleHopDestination>? _doubleHopConnectCommand;
    /// <summary>
    /// Runs the scheduled ReconnectTask after the computed delay. The reconnect dialog's callback
    /// calls Cancel on it to drop the pending attempt.
    /// </summary>
    private readonly DebounceDispatcher _debounceReconnectTimer = new(System.Windows.Threading.DispatcherPriority.Normal);
    /// <summary>
    /// A Disconnected status starts a reconnect only while this is true. The private Connect clears
    /// it before calling SDK.Connect and sets it again after success, and a Connected status also
    /// sets it.
    /// </summary>
    private bool _allowReconnectOnConnectionStatusChanged = false;
    /// <summary>
    /// Counts reconnect attempts. A successful connect resets it to 0, and so does a drop from any
    /// state other than Connecting or Connected. StopReconnectAttempts pushes it above
    /// ReconnectTries so the next DoReconnectAttempt takes the exceeded branch, which resets it to
    /// 0 for the next failure sequence.
    /// </summary>
    private int _reconnectAttempts = 0;
    private CancellationTokenSource? _connectionCancellationTokenSource = null;
    /// <summary>
    /// Guards _pqcFailures, _quantumEncryptionStatus and _quantumEncryptionError. The SDK quantum
    /// encryption handler writes them, while FlushConnectTelemetry and TrackConnectError read them.
    /// </summary>
    private readonly object _telemetryLock = new();
    /// <summary>
    /// Guards _pendingStartupConnect and _pendingConnectTimeoutCts. These are touched by the
    /// refresh event handler, the background timeout task and
    /// BeginPendingDedicatedIpStartupConnect, possibly on different threads.
    /// </summary>
    private readonly object _pendingConnectLock = new();
    private readonly List<Exception> _pqcFailures = new();
    private string? _quantumEncryptionStatus;
    private Exception? _quantumEncryptionError;
    private bool _pendingStartupConnect;
    private CancellationTokenSource? _pendingConnectTimeoutCts;
    /// <summary>
    /// Set by SDK_ErrorRaised when the SDK reports a PQC cleanup, and cleared at the start of each
    /// private Connect, so it only reflects the attempt in progress.
    /// </summary>
    private bool _pqcCleanupPending;

    /// <summary>
    /// 15 seconds: how long a dedicated IP auto-connect waits for the dedicated IP refresh before
    /// connecting without it.
    /// </summary>
    private const int DedicatedIpStartupConnectTimeoutMs = 15000;

    /// <summary>
    /// Default destination when none is chosen. The private Connect compares destinations with it
    /// by Id to detect a "fastest available" connection, and Disconnect restores it.
    /// </summary>
    public ILocationComponent BestAvailableCountry { get; } = new BestAvailableCountry().ToSingleHopDestination();


    /// <summary>
    /// Subscribes to every SDK event this service reacts to and to the network settings'
    /// PropertyChanged, so the handlers below can run as soon as the SDK raises them. Only six of
    /// the dependencies are null-checked.
    /// </summary>
    public ConnectionService(ISDKInternal sdk, LocationService locationService, AppSettingsManager settingsManager, ILoggerProvider loggerProvider, IDialogService dialogService, IEventAggregator eventAggregator, NarratorService narratorService, AppCacheManager appCacheManager, ITelemetryService telemetryService, TelemetryTagProvider telemetryTagProvider)
    {
        Guard.Requires.NotNull(sdk, nameof(sdk));
        Guard.Requires.NotNull(locationService, nameof(locationService));
        Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
        Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
        Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
        Guard.Requires.NotNull(telemetryTagProvider, nameof(telemetryTagProvider));

        _logger = loggerProvider.CreateLogger(nameof(LocationService));
        _locationService = locationService;
        _settingsManager = settingsManager;
        _dialogService = dialogService;
        _eventAggregator = eventAggregator;
        _appCacheManager = appCacheManager;
        _telemetryService = telemetryService;
        _telemetryTagProvider = telemetryTagProvider;
        SDK = sdk;
        SDK.AuthenticationStatusChanged += SDK_AuthenticationStatusChanged;
        SDK.VpnConnectionStatusChanged += SDK_VpnConnectionStatusChanged;
        SDK.DedicatedIpServerLocationsRefreshStatusChanged += SDK_DedicatedIpServerLocationsRefreshStatusChanged;
        SDK.DedicatedIpRevoked += SDK_DedicatedIpRevoked;
        SDK.QuantumEncryptionStatusChanged += SDK_QuantumEncryptionStatusChanged;
        SDK.ErrorRaised += SDK_ErrorRaised;
        SDK.Networking.TrustLevelChanged += SDK_Networking_TrustLevelChanged;
        SDK.PropertyChanged += SDK_PropertyChanged;
        _settingsManager.Settings.Network.PropertyChanged += Settings_Network_PropertyChanged;
    }

    /// <summary>
    /// Declared async void, so the whole body is wrapped in try/catch; an escaping exception would
    /// otherwise have no awaiting caller.
    /// </summary>
    private async void SDK_AuthenticationStatusChanged(object? sender, AuthenticationStatus authStatus)
    {
        try
        {
            _authenticationState = authStatus;
            if (authStatus == AuthenticationStatus.Authenticated)
            {
                // SDK settings are pushed only when the SDK runs elevated, once the user is
                // authenticated.
                if (SDK.IsElevated)
                {
                    // With split tunneling on, any kill switch other than Off becomes
                    // AllowProcesses so tunnel-excluded apps keep traffic. For example, split
                    // tunneling on with an active kill switch gives AllowProcesses, while split
                    // tunneling off keeps the stored setting unchanged.
                    SDK.KillSwitch = _settingsManager.Settings.SplitTunneling.IsEnabled && _settingsManager.Settings.Network.KillSwitch != KillSwitchType.Off ? KillSwitchType.AllowProcesses : _settingsManager.Settings.Network.KillSwitch;
                    SDK.IsSplitTunnelEnabled = _settingsManager.Settings.SplitTunneling.IsEnabled;
                    SDK.SplitTunnelAllowedApps = _settingsManager.Settings.SplitTunneling
                        .ApplicationCache?.Where(app => app.IsExists).Select(app => new SplitTunnelApp(app.DisplayName, app.Path)).ToList();
                    // Local adapters stay reachable whenever split tunneling is on, regardless of
                    // BlockNetworkInterfaces.
                    SDK.AllowLocalAdaptersWhenConnected = _settingsManager.Settings.SplitTunneling.IsEnabled || !_settingsManager.Settings.Network.BlockNetworkInterfaces;
                    SDK.DisableDNSLeakProtection = !_settingsManager.Settings.Network.DNSLeakProtection;
                    SDK.DisableIPv6LeakProtection = !_settingsManager.Settings.Network.IPv6LeakProtection;
                    SDK.IsThreatProtectionEnabled = _settingsManager.Settings.Network.ThreatProtection;
                }

                RefreshButtonsStates();

                // CanConnect(false) requires the SDK to be fully disconnected, so startup
                // auto-connect never replaces an existing tunnel.
                if (_settingsManager.Settings.Network.ConnectOnCyviNorStartup && CanConnect(false))
                {
                    // A dedicated IP destination must wait for the dedicated IP list refresh,
                    // which either SDK_DedicatedIpServerLocationsRefreshStatusChanged or the 15
                    // second timeout turns into a connect.
                    if (_settingsManager.Settings.Vpn.IsDedicatedIp)
                    {
                        BeginPendingDedicatedIpStartupConnect("app launch");
                    }
                    else
                    {
                        _telemetryService.AddBreadcrumbs("Initiating auto-connect at app launch.", TelemetryLevel.Info);
                        await Connect(ConnectActionType.Autosecure);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during authentication status change handling.");
        }
    }

    /// <summary>
    /// Second half of the dedicated IP startup connect. A Failed refresh returns before consuming
    /// the pending flag, so the timeout task still connects when its 15 seconds run out. Any other
    /// status consumes the flag, cancels the timer and connects if the SDK is disconnected.
    /// </summary>
    private async void SDK_DedicatedIpServerLocationsRefreshStatusChanged(object? sender, RefreshLocationListStatus args)
    {
        try
        {
            if (args == RefreshLocationListStatus.Failed || !TryConsumePendingStartupConnect())
            {
                return;
            }

            if (CanConnect(false))
            {
                _telemetryService.AddBreadcrumbs("Initiating auto-connect at app launch (dedicated IP).", TelemetryLevel.Info);
                await Connect(ConnectActionType.Autosecure);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error during dedicated IP startup connect.");
        }
    }

    /// <summary>
    /// Only records telemetry and informs the user; it does not call Disconnect. The notification
    /// is marshalled to the display thread because this event can arrive on another thread.
    /// </summary>
    private void SDK_DedicatedIpRevoked(object? sender, string args)
    {
        try
        {
            _telemetryService.AddBreadcrumbs("Disconnected by SDK: connected dedicated IP is no longer available.", TelemetryLevel.Info);
            _telemetryService.RecordEvent("Dedicated IP Revoked", null, null, TelemetryLevel.Warning);
            UIHelper.RunOnDisplayThread(ShowDedicatedIpUnavailableNotification);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error handling dedicated IP revocation.");
        }
    }

    /// <summary>
    /// Marks a connect as pending and starts two background tasks: one refreshes the dedicated IP
    /// list, the other waits DedicatedIpStartupConnectTimeoutMs. Whichever of the refresh handler
    /// or the timeout first wins TryConsumePendingStartupConnect performs the connect. Any earlier
    /// timer is cancelled and disposed under the lock, so only the newest one can fire.
    /// </summary>
    private void BeginPendingDedicatedIpStartupConnect(string context)
    {
        CancellationToken timeoutToken;

        lock (_pendingConnectLock)
        {
            _pendingStartupConnect = true;

            _pendingConnectTimeoutCts?.Cancel();
            _pendingConnectTimeoutCts?.Dispose();
            _pendingConnectTimeoutCts = new CancellationTokenSource();
            // The token is copied while still under the lock, because
            // TryConsumePendingStartupConnect may dispose and null the source before the timeout
            // task starts.
            timeoutToken = _pendingConnectTimeoutCts.Token;
        }

        Task.Run(async () =>
        {
            // Kick off the dedicated IP refresh from a background thread so this never blocks the caller.
            try
            {
                // A thrown refresh is only logged; the pending flag stays set, so the timeout
                // fallback below still connects.
                await _locationService.RefreshDedicatedIpAsync();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to kick dedicated IP refresh for pending startup connect.");
            }
        });

        Task.Run(async () =>
        {
            try
            {
                // Cancelled either by TryConsumePendingStartupConnect or by a newer
                // BeginPendingDedicatedIpStartupConnect replacing this timer, so in both cases the
                // task ends here.
                await Task.Delay(DedicatedIpStartupConnectTimeoutMs, timeoutToken);
            }
            catch (TaskCanceledException)
            {
                // The pending connect was consumed by SDK_DedicatedIpServerLocationsRefreshStatusChanged.
                return;
            }

            try
            {
                // Consuming again ensures the refresh handler has not connected in the meantime.
                // The connect is marshalled to the display thread, and Unwrap waits for the
                // connect task itself rather than only its dispatch.
                if (TryConsumePendingStartupConnect() && CanConnect(false))
                {
                    _telemetryService.AddBreadcrumbs($"Dedicated IP refresh timed out ({context}); auto-connecting normally.", TelemetryLevel.Info);
                    await UIHelper.RunOnDisplayThreadAsync(() => Connect(ConnectActionType.Autosecure)).Unwrap();
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Dedicated IP startup-connect timeout fallback failed.");
            }
        });
    }

    /// <summary>
    /// Atomic test-and-clear: for one pending connect only the first caller gets true. It also
    /// cancels and releases the timeout so the timer task stops.
    /// </summary>
    private bool TryConsumePendingStartupConnect()
    {
        lock (_pendingConnectLock)
        {
            if (!_pendingStartupConnect)
            {
                return false;
            }

            _pendingStartupConnect = false;
            _pendingConnectTimeoutCts?.Cancel();
            _pendingConnectTimeoutCts?.Dispose();
            _pendingConnectTimeoutCts = null;
            return true;
        }
    }

    /// <summary>
    /// Returns true without prompting when location change confirmations are turned off. Otherwise
    /// it shows a Cancel/Connect dialog that names the current and the requested location, and an
    /// OK also stores the dialog's "ignore" choice.
    /// </summary>
    private bool ConfirmConnectionRequest(ILocationComponent location)
    {
        if (!_settingsManager.Settings.OnChangingLocationNotification)
        {
            return true;
        }

        var buttonCancel = new DialogAction
        {
            ButtonText = Strings.Cancel,
            Value = ButtonResult.Cancel,
            IsCancel = true,
            Style = (Style)Application.Current.FindResource("CancelButton")
        };
        var buttonConnect = new DialogAction
        {
            ButtonText = Strings.Connect,
            Value = ButtonResult.OK,
            IsDefault = true,
            Style = (Style)Application.Current.FindResource("PrimaryButton")
        };

        var actions = new List<DialogAction> { buttonCancel, buttonConnect };
        var isConfirmed = false;
        _dialogService.ShowDialog(
            Strings.ConfirmationConnectTitle ?? "",
            string.Format(Strings.ConfirmLocationDescription, GetLocationFormattedName(_locationService.CurrentNetworkDestination, _locationService.IsFastestAvailable) ?? "", GetLocationFormattedName(location) ?? "") ?? "", true,
            actions,
            result =>
            {
                isConfirmed = result.Result == ButtonResult.OK;
                if (isConfirmed)
                {
                    bool isIgnored = result.Parameters.GetValue<bool>(IsIgnoredOutParameter);
                    _settingsManager.Settings.OnChangingLocationNotification = !isIgnored;
                    _settingsManager.Save();
                }
            });
        // isConfirmed is read right after ShowDialog returns, so it reflects the user's choice
        // only when the callback has already run by then.
        return isConfirmed;
    }

    /// <summary>
    /// Reacts to SDK status changes. A Disconnected status with no signed-in user is ignored
    /// entirely, so logging out does not trigger reconnects. Connected re-arms reconnects, other
    /// transitional states only refresh the UI, and only Disconnected goes on to the reconnect
    /// decision.
    /// </summary>
    private void SDK_VpnConnectionStatusChanged(object sender, ConnectionStatus previous, ConnectionStatus current)
    {
        if (current.Equals(ConnectionStatus.Disconnected) && SDK.User == null)
        {
            return;
        }
        RefreshButtonsStates();

        // The kill switch indicator depends on the connected state, so it is re-raised on every
        // status change.
        RaisePropertyChanged("IsInternetKilled");
        CurrentConnectionStatus = current;
        switch (CurrentConnectionStatus)
        {
            case ConnectionStatus.Connected:
                _allowReconnectOnConnectionStatusChanged = true;
                return;
            case ConnectionStatus.Disconnected:
                break;
            default:
                return;
        }

        if (_pqcCleanupPending)
        {
            // The SDK tore down the tunnel because the PQC handshake failed; skip the reconnect here.
            // The flag stays set for Connect, which checks it after SDK.Connect returns; the next Connect clears it.
            return;
        }

        // False while the private Connect runs its own SDK.Connect, so disconnects caused by that
        // connect do not start a second reconnect attempt.
        if (_allowReconnectOnConnectionStatusChanged)
        {
            DoReconnectAttempt(previous);
        }
    }

    /// <summary>
    /// Makes the listed commands re-evaluate CanExecute so bound buttons follow the SDK's state.
    /// Commands not yet created are skipped by the null-conditional calls.
    /// </summary>
    private void RefreshButtonsStates()
    {
        FastConnectCommand?.RaiseCanExecuteChanged();
        MainConnectCommand?.RaiseCanExecuteChanged();
        GestureConnectCommand?.RaiseCanExecuteChanged();
        ServerListConnectCommand?.RaiseCanExecuteChanged();
        MapConnectCommand?.RaiseCanExecuteChanged();
        CancelCommand?.RaiseCanExecuteChanged();
        DisconnectCommand?.RaiseCanExecuteChanged();
        DoubleHopConnectCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Records a drop from Connected with connection tags, location feature tags and the connected
    /// time formatted as hours:mm:ss. Hours are not wrapped into days: a TimeConnected of 1 day 2 h
    /// 3 min 4 s gives TotalHours 26.05, so the value is "26:03:04".
    /// </summary>
    private void TrackUnexpectedDisconnect()
    {
        var propertyValues = new List<KeyValuePair<string, string>>
        {
            new("connecting_state", "unexpected_disconnect"),
        };

        var tagProperties = _telemetryTagProvider.GetVpnConnectionTagProperties(ConnectionStatus.Disconnected);
        if (tagProperties?.Any() == true)
        {
            propertyValues.AddRange(tagProperties);
        }

        var sdkLocationComponent = GetSDKLocationComponent(_locationService.CurrentNetworkDestination);
        var locationFeaturesTagProperties = _telemetryTagProvider.GetLocationFeaturesTagProperties(sdkLocationComponent);
        if (locationFeaturesTagProperties?.Any() == true)
        {
            propertyValues.AddRange(locationFeaturesTagProperties);
        }

        var measurementValues = new List<KeyValuePair<string, object>>
        {
            new("total_connection_time", $"{(int)_locationService.TimeConnected.TotalHours:00}:{_locationService.TimeConnected:mm\\:ss}"),
        };

        _telemetryService.RecordEvent("Unexpected Disconnect", propertyValues, measurementValues, TelemetryLevel.Info);
    }

    /// <summary>
    /// The setter disposes the previous source before storing the new one. Code still holding the
    /// old source can then get ObjectDisposedException on Cancel, which Disconnect and
    /// CancelCommand catch.
    /// </summary>
    public CancellationTokenSource? ConnectionCancellationTokenSource
    {
        get => _connectionCancellationTokenSource;
        set
        {
            ConnectionCancellationTokenSource?.Dispose();
            _connectionCancellationTokenSource = value;
        }
    }

    #region Commands
    /// <summary>
    /// Enabled only when the SDK is fully disconnected; connects to the current or default
    /// destination.
    /// </summary>
    public DelegateCommand MainConnectCommand =>
        _mainConnectCommand ??= new DelegateCommand(async () =>
        {
            await Connect(ConnectActionType.AllScreensButton);
        }, () => CanConnect(false));

    /// <summary>
    /// Enabled even while connected, blocked only during connect or disconnect transitions; the
    /// internal Connect tears down the existing tunnel first.
    /// </summary>
    public DelegateCommand<ILocationComponent> FastConnectCommand =>
        _fastConnectCommand ??= new DelegateCommand<ILocationComponent>(async location =>
        {
            await Connect(ConnectActionType.FastConnect, location);
        }, location => CanConnect(true));

    /// <summary>
    /// When connected, the user must confirm the location change first. Bare locations are wrapped
    /// in SingleHopDestination because SetLocation and GetSDKLocationComponent pattern-match on
    /// that wrapper.
    /// </summary>
    public DelegateCommand<ILocationComponent> ServerListConnectCommand =>
        _serverListConnectCommand ??= new DelegateCommand<ILocationComponent>(async location =>
        {
            if (CurrentConnectionStatus == ConnectionStatus.Connected && !ConfirmConnectionRequest(location))
                return;
            await Connect(ConnectActionType.ServerList, location is SingleHopDestination ? location : new SingleHopDestination(location));
        }, location => CanConnect(true));

    /// <summary>
    /// Same flow as ServerListConnectCommand, but tagged as a dedicated IP connect for telemetry.
    /// </summary>
    public DelegateCommand<ILocationComponent> DedicatedIpConnectCommand =>
        _dedicatedIpConnectCommand ??= new DelegateCommand<ILocationComponent>(async location =>
        {
            if (CurrentConnectionStatus == ConnectionStatus.Connected && !ConfirmConnectionRequest(location))
                return;
            await Connect(ConnectActionType.DedicatedIp, location is SingleHopDestination ? location : new SingleHopDestination(location));
        }, location => CanConnect(true));

    /// <summary>
    /// When connected, it skips the connect if the pin is the very object already in use (reference
    /// equality) or if the user declines. CanExecute also disables pins matching the active
    /// connection: connected to a city in country X, a country pin for X is disabled, while a pin
    /// for another city in X stays enabled.
    /// </summary>
    public DelegateCommand<MapAnnotationPushPin> MapConnectCommand =>
        _mapConnectCommand ??= new DelegateCommand<MapAnnotationPushPin>(async p =>
            {
                if (SDK.IsConnected &&
                    (ReferenceEquals(SDK.ActiveConnectionInformation!.LocationComponent, p.LocationComponent) ||
                     !ConfirmConnectionRequest(p.LocationComponent)))
                    return;

                await Connect(ConnectActionType.Map, new SingleHopDestination(p.LocationComponent));
            },
            p => !SDK.IsConnecting && !SDK.IsDisconnecting
                 && (!SDK.IsConnected
                     || ((p.LocationComponent is not ICountry || p.LocationComponent.CountryCode != SDK.ActiveConnectionInformation?.LocationComponent?.CountryCode)
                         && (p.LocationComponent is not ICity || p.LocationComponent.CityCode != SDK.ActiveConnectionInformation?.LocationComponent?.CityCode))));

    /// <summary>
    /// Has no CanExecute delegate. The active location is compared to args with ==, and the connect
    /// uses a new DoubleHopDestination carrying only the entry and exit locations.
    /// </summary>
    public DelegateCommand<DoubleHopDestination> DoubleHopConnectCommand =>
        _doubleHopConnectCommand ??= new DelegateCommand<DoubleHopDestination>(async (args) =>
        {
            if (SDK.IsConnected && (SDK?.ActiveConnectionInformation?.LocationComponent == args || !ConfirmConnectionRequest(args)))
                return;

            await Connect(ConnectActionType.DoubleHop, new DoubleHopDestination()
            {
                EntryLocation = args.EntryLocation,
                ExitLocation = args.ExitLocation
            });
        });

    public DelegateCommand GestureConnectCommand =>
        _gestureConnectCommand ??= new DelegateCommand(async () =>
        {
            await Connect(ConnectActionType.KeyboardShortcut);
        }, () => CanConnect(false));

    /// <summary>
    /// The command parameter is cast to ConnectActionType, so bindings must pass that enum value.
    /// </summary>
    public DelegateCommand<object> DisconnectCommand =>
        _disconnectCommand ??= new DelegateCommand<object>(async (actionType) =>
        {
            await Disconnect((ConnectActionType)actionType);
        }, (actionType) => CanDisconnect());

    /// <summary>
    /// Clears _connecting before cancelling so a new Connect is accepted while the cancelled one
    /// unwinds. The source may already be disposed by the property setter, hence the caught
    /// ObjectDisposedException.
    /// </summary>
    public DelegateCommand CancelCommand =>
        _cancelCommand ??= new DelegateCommand(() =>
        {
            try
            {
                _connecting = false;
                ConnectionCancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException) {}
        }, () => SDK.IsConnecting);
    #endregion

    #region Propertues

    public ConnectionStatus CurrentConnectionStatus
    {
        get => _currentConnectionStatus;
        set => SetProperty(ref _currentConnectionStatus, value);
    }

    public AccountStatus? UserAccountStatus
    {
        get => _userAccountStatus;
        set => SetProperty(ref _userAccountStatus, value);
    }
    #endregion

    public ISDKInternal SDK { get; set; }

    /// <summary>
    /// True when a kill switch mode is active and no tunnel is up, meaning traffic is being
    /// blocked. It is re-raised on status changes and on SDK KillSwitch changes.
    /// </summary>
    public bool IsInternetKilled => !SDK.KillSwitch.Equals(KillSwitchType.Off) && !SDK.IsConnected;

    /// <summary>
    /// With true, a connected SDK is accepted (the connect replaces the tunnel) and only
    /// transitions block. With false, the SDK must be fully disconnected.
    /// </summary>
    public bool CanConnect(bool allowConnectWhenConnected)
    {
        return allowConnectWhenConnected ? !SDK.IsConnecting && !SDK.IsDisconnecting : SDK.IsDisconnected;
    }

    public bool CanDisconnect()
    {
        return SDK.IsConnected;
    }

    /// <summary>
    /// Installs the TAP driver and shows a message box for each result. On an exception the initial
    /// Failed value is returned, so callers such as the TAP exception handler do not retry the
    /// connect.
    /// </summary>
    public async Task<DriverInstallResult> TapInstallOrRepair()
    {
        DriverInstallResult result = DriverInstallResult.Failed;
        try
        {
            _logger.LogInformation($"Installing OpenVPN TAP Device.");
            result = await SDK.InstallTapDriver();

            switch (result)
            {
                case DriverInstallResult.Success:
                    _logger.LogInformation($"TAP device installed.");
                    _dialogService.ShowMessageBox(Strings.TapInstaller, Strings.TapDriverSuccess);
                    break;
                case DriverInstallResult.SuccessRebootRequired:
                    _logger.LogWarning($"TAP device installed but requires reboot.");
                    _dialogService.ShowMessageBox(Strings.TapInstaller, Strings.TabDriverRebootRequired);
                    break;
                case DriverInstallResult.Failed:
                    _logger.LogError($"TAP device failed to install.");
                    _dialogService.ShowMessageBox(Strings.TapInstaller, Strings.TapDriverFail);
                    break;
            }
        }
        catch (UnsupportedProtocolException)
        {
            _logger.LogError($"OpenVPN is not a supported protocol.");
            _dialogService.ShowMessageBox(Strings.ProtocolExceptionTitle, Strings.OpenVpnNotSupportedTapInstall);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"TAP install had an unknown error.");
            _dialogService.ShowMessageBox(Strings.TapInstaller, e.Message);

            _telemetryService.AddBreadcrumbs("Unexpected error while installing OpenVPN Tap adapter.", TelemetryLevel.Info);
            _telemetryService.RecordException(e);
        }

        return result;
    }

    /// <summary>
    /// While connecting, only the connect's token is cancelled. While connected, it disconnects and
    /// records telemetry. In any other state it does nothing.
    /// </summary>
    internal async Task Disconnect(ConnectActionType disconnectFrom)
    {
        if (SDK.IsConnecting)
        {
            try
            {
                ConnectionCancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException) {}
        }
        else if (SDK.IsConnected)
        {
            try
            {
                _telemetryService.AddBreadcrumbs("Vpn Disconnecting.", TelemetryLevel.Info);
                await SDK.Disconnect();
                _telemetryService.AddBreadcrumbs("Vpn Disconnected.", TelemetryLevel.Info);
                _telemetryService.RecordEvent("Disconnect", null, [
                    new KeyValuePair<string, object>("disconnected_from", disconnectFrom.GetDescription())
                ], TelemetryLevel.Info);
            }
            catch (Exception e)
            {
                _telemetryService.RecordException(e, null, [
                    new KeyValuePair<string, object>("disconnected_from", disconnectFrom.GetDescription())
                ]);
                _dialogService?.ShowMessageBox(Strings.Exception, Strings.GeneralError);
            }
            finally
            {
                // After a "fastest available" session the destination holds the concrete server
                // that was picked. Restoring BestAvailableCountry makes the next connect ask for
                // the best location again.
                if (_locationService?.IsFastestAvailable ?? false)
                {
                    _locationService.IsFastestAvailable = false;
                    _locationService.CurrentNetworkDestination = BestAvailableCountry;
                }
            }
        }
    }

    /// <summary>
    /// Entry point for UI commands and auto-connect. An explicit location wins, then the current
    /// destination, then BestAvailableCountry. The AutoReconnect setting is passed as the reconnect
    /// flag, which HandleMiscException uses to decide whether to show an error.
    /// </summary>
    internal async Task Connect(ConnectActionType connectingFrom, ILocationComponent location = null)
    {
        if (_connecting)
        {
            return;
        }

        // Warn before any connect when split-tunneled apps are unavailable, whatever triggered the connect.
        HandleUnavailableSplitTunneledApps();

        // Set only after the split tunneling warning, and cleared in finally, so an early return
        // after a failed teardown also releases the guard.
        _connecting = true;
        try
        {
            if (SDK.IsConnected)
            {
                try
                {
                    await SDK.Disconnect();
                }
                catch (Exception e)
                {
                    // Must not connect over a tunnel whose cleanup failed; leave the user disconnected instead.
                    _logger.LogError(e, "Disconnect before connecting failed, connect skipped.");
                    _telemetryService.AddBreadcrumbs("Connect skipped: the previous tunnel's teardown failed.", TelemetryLevel.Info);
                    _telemetryService.RecordException(e);
                    _dialogService.ShowMessageBox(Strings.VPNConnectionFailedTitle, Strings.GeneralError);
                    return;
                }
            }

            if (location != null)
            {
                _locationService.CurrentNetworkDestination = location;
            }
            else if (_locationService.CurrentNetworkDestination == null)
            {
                _locationService.CurrentNetworkDestination = BestAvailableCountry;
            }

            // Awaiting the private Connect keeps _connecting set for the whole attempt, including
            // its error handling.
            await Connect(_locationService.CurrentNetworkDestination, _settingsManager.Settings.Network.AutoReconnect, connectFrom: connectingFrom);
        }
        finally
        {
            _connecting = false;
        }
    }

    /// <summary>
    /// Retries only when auto-reconnect is on and the previous state was Connected, or Connecting
    /// without a user cancel. For example, with ReconnectTries 3, counts 0, 1 and 2 schedule an
    /// attempt, while count 3 logs "exceeded" and resets to 0. A drop from any other state also
    /// resets the counter.
    /// </summary>
    private void DoReconnectAttempt(ConnectionStatus previousState, ConnectActionType connectFrom = ConnectActionType.AllScreensButton)
    {
        if (!_settingsManager.Settings.Network.AutoReconnect)
            return;

        if ((previousState.Equals(ConnectionStatus.Connecting) && !SDK.IsConnectionCancelled) ||
            previousState.Equals(ConnectionStatus.Connected))
        {
            if (_reconnectAttempts < _settingsManager.Settings.Network.ReconnectTries)
            {
                _telemetryService.AddBreadcrumbs($"Reconnecting VPN. Attempt # {_reconnectAttempts}", TelemetryLevel.Info);

                // Runs in the background; the counter is incremented there, after the limit check
                // above.
                Task.Run(() => StartReconnectProcess(connectFrom)).ConfigureAwait(false);

                // Only a drop from an established tunnel counts as an unexpected disconnect;
                // failed attempts do not.
                if (previousState.Equals(ConnectionStatus.Connected))
                {
                    TrackUnexpectedDisconnect();
                }
            }
            else
            {
                _logger.LogInformation("Reconnect attempts exceeded.");
                _telemetryService.AddBreadcrumbs("Reconnect attempts exceeded.", TelemetryLevel.Info);
                _reconnectAttempts = 0;
            }
        }
        else
        {
            _reconnectAttempts = 0;
        }
    }

    /// <summary>
    /// Increments the counter, computes the delay and schedules ReconnectTask through the debounce
    /// timer. When the timer fires it cancels the token handed to the countdown dialog and starts
    /// the attempt. lastTry is true when this attempt equals ReconnectTries, so HandleMiscException
    /// shows its error only on the final try.
    /// </summary>
    private void StartReconnectProcess(ConnectActionType connectFrom)
    {
        _reconnectAttempts += 1;
        _logger.LogInformation(
            $"Will attempt to reconnect. Attempts made: {_reconnectAttempts}, Max attempts {_settingsManager.Settings.Network.ReconnectTries}");

        var lastTry = _reconnectAttempts == _settingsManager.Settings.Network.ReconnectTries;
        var delayPeriod = CalculateReconnectDelay(_reconnectAttempts);

        var cancellationToken = new CancellationTokenSource();
        _debounceReconnectTimer.Debounce((int)delayPeriod.TotalMilliseconds, _ => {
            cancellationToken.Cancel();
            Task.Run(() => ReconnectTask(lastTry, connectFrom)).ConfigureAwait(false);
        });

        // The countdown dialog is shown only when the main window is visible. Any result other
        // than None counts as a user cancel: it resets the counter, drops the scheduled attempt
        // and cancels a connect in progress. The tray balloon appears only for the first attempt
        // of a sequence.
        UIHelper.RunOnDisplayThread(delegate
        {
            if (Application.Current.MainWindow?.IsVisible ?? false)
            {
                _dialogService.ShowClosableDialog(Strings.ReconnectTitle,
                    Strings.ReconnectMessage,
                    Strings.ReconnectTitle,
                    string.Format(Strings.ReconnectAttemptMessage, delayPeriod.TotalSeconds),
                    delayPeriod,
                    cancellationToken.Token,
                    callback: delegate(IDialogResult result)
                    {
                        if (result.Result != ButtonResult.None)
                        {
                            _connecting = false;
                            _reconnectAttempts = 0;
                            _logger.LogInformation("Reconnection cancelled.");
                            _debounceReconnectTimer.Cancel();
                            ConnectionCancellationTokenSource?.Cancel();
                        }

                        // Disposed in the callback for every result, after the timer may already
                        // have cancelled it.
                        cancellationToken.Dispose();
                    });
            }

            if (_reconnectAttempts == 1)
            {
                NotificationIcon.ShowImmediate(Strings.BalloonNotificationTitle,
                Strings.ReconnectBalloonMessage, ToolTipIcon.Info);
            }
        });
    }

    /// <summary>
    /// Rebuilds the target from the saved settings written by SetLocation, not from the current
    /// destination. Double hop is rebuilt from the stored DoubleHop value. Otherwise it looks for a
    /// server inside the saved city, then the city, then the country, falling back to the first VPN
    /// network. Nothing happens when the SDK has no networks.
    /// </summary>
    private async Task ReconnectTask(bool lastAttempt, ConnectActionType connectFrom)
    {
        try
        {
            if (SDK.VpnNetworks.Count > 0 && SDK.VpnNetworks[0] is { } locationsNetwork)
            {
                ILocationComponent? location = null;
                var pops = locationsNetwork.FindAllItemsByType<ICity>()
                    .OrderBy(loc => loc.Name)
                    .ToList() as List<ICity>;
                if (_settingsManager.Settings.Vpn.SelectedRoutingMode == VpnRoutingMode.DoubleHop)
                    location = DoubleHopDestination.GetDestination($"{_settingsManager.Settings.Vpn.DoubleHop}", pops);
                else
                {
                    if (!string.IsNullOrEmpty(_settingsManager.Settings.Vpn.SelectedServer)
                        && !string.IsNullOrEmpty(_settingsManager.Settings.Vpn.SelectedCity)
                        && !string.IsNullOrEmpty(_settingsManager.Settings.Vpn.SelectedCountry))
                    {
                        // The server is searched only among the children of the first city with
                        // the saved city code, so a server stored without a matching city yields
                        // null and CanProceed rejects the attempt.
                        location = pops.Where(x => x.CityCode == _settingsManager.Settings.Vpn.SelectedCity)
                            .FirstOrDefault()?.Children?
                            .FirstOrDefault(x => x.Id == _settingsManager.Settings.Vpn.SelectedServer);

                    }
                    else if (!string.IsNullOrEmpty(_settingsManager.Settings.Vpn.SelectedCity)
                             && !string.IsNullOrEmpty(_settingsManager.Settings.Vpn.SelectedCountry))
                    {
                        location = pops.FirstOrDefault(x => x.CityCode == _settingsManager.Settings.Vpn.SelectedCity);
                    }
                    else if (!string.IsNullOrEmpty((_settingsManager.Settings.Vpn.SelectedCountry)))
                    {
                        var countries =
                            locationsNetwork.FindAllItemsByType<ICountry>()
                                .OrderBy(loc => loc.Name)
                                .ToList() as List<ICountry>;
                        location = countries.FirstOrDefault(x => x.CountryCode == _settingsManager.Settings.Vpn.SelectedCountry);
                    }
                    else
                    {
                        if (SDK.VpnNetworks.FirstOrDefault() is { } firstNetwork)
                        {
                            location = firstNetwork;
                        }
                    }
                }

                _logger.LogInformation("Reconnecting...");
                // The reconnect and isFromReconnectTask flags make failures quiet until the last
                // attempt and tag telemetry as "reconnecting".
                await Connect(location, true, lastAttempt, true, connectFrom);
            }
        }
        catch (Exception exception)
        {
            var tagProperties = new List<KeyValuePair<string, string>>
            {
                new("connecting_state", "failed"),
                new("reconnection_attempts", _reconnectAttempts.ToString()),
                new("error_type", "reconnect_failed"),
            };
            TrackConnectError(exception, tagProperties);
            
            // Rethrows after tracking, so the failure surfaces on the Task.Run task that started
            // this method.
            throw;
        }
    }

    /// <summary>
    /// For example, attempt 3 waits 2^3 = 8 seconds, attempt 5 waits 32 seconds, and attempt 6 or
    /// later waits the fixed 60 seconds.
    /// </summary>
    private TimeSpan CalculateReconnectDelay(int reconnectAttempts)
    {
        var delayPeriod = reconnectAttempts > ReconnectAttemptsWithFixedDelayAfter
            ? TimeSpan.FromSeconds(ReconnectFixedDelayPeriod)
            : TimeSpan.FromSeconds(Math.Pow(2, reconnectAttempts));
        return delayPeriod;
    }

    /// <summary>
    /// Builds one configuration per protocol and awaits SDK.Connect with all of them (Auto) or with
    /// the one matching the selected protocol. On success it updates the destination and prepares
    /// connect telemetry; on failure it routes the exception to HandleException. The finally block
    /// flushes telemetry on the display thread and schedules a reconnect whenever the SDK ended up
    /// disconnected while the user is authenticated.
    /// </summary>
    private async Task Connect(ILocationComponent specificLocation, bool reconnect = false, bool lastAttempt = false, bool isFromReconnectTask = false, ConnectActionType connectFrom = ConnectActionType.AllScreensButton)
    {
        var externalVpn = string.Empty;

        if (CanProceed(specificLocation))
        {
            DoubleHopDestination? doubleHopLocations = specificLocation as DoubleHopDestination;

            OpenVpnConnectionConfigurationBuilder openVpnConnectionBuilder = new OpenVpnConnectionConfigurationBuilder();
            // The first matching case wins: with both Scramble and DCO set, only scramble is used,
            // and the custom port applies only to standard OpenVPN.
            switch (_settingsManager.Settings.Vpn)
            {
                case { Scramble: true }:
                    openVpnConnectionBuilder.UseScramble();
                    break;
                case { DCO: true }:
                    openVpnConnectionBuilder.UseDco();
                    break;
                default:
                    openVpnConnectionBuilder.UseStandard(_settingsManager.Settings.Vpn.Port);
                    break;
            }

            openVpnConnectionBuilder
                .SetDoubleHopSettings(doubleHopLocations is not null, doubleHopLocations?.EntryLocation, doubleHopLocations?.ExitLocation)
                .SetNetworkProtocol(_settingsManager.Settings.Vpn.OpenVpnProtocol);

            var connectionSettings = new List<IConnectionConfiguration>
            {
                new WireGuardConnectionConfigurationBuilder()
                    .SetBlockUntunneledTraffic(!_settingsManager.Settings.SplitTunneling.IsEnabled && _settingsManager.Settings.Network.BlockNetworkInterfaces)
                    .SetDoubleHopSettings(doubleHopLocations is not null, doubleHopLocations?.EntryLocation, doubleHopLocations?.ExitLocation)
                    .EnablePqc(UsePQC)
                    .Build(),
                openVpnConnectionBuilder.Build(),
            };

            // No RAS configuration exists for double hop. CanProceed rejects double hop with the
            // Standard protocol beforehand, so the First lookup below finds a match for that
            // combination.
            if (doubleHopLocations is null)
                connectionSettings.Add(new RasConnectionConfigurationBuilder().SetConnectionType(NetworkConnectionType.Standard).Build());

            Action<KeyValuePair<string, string>[]>? trackConnect = null;
            string? connectedState = null;
            try
            {
                // Settings are saved before connecting so ReconnectTask can rebuild this
                // destination even if the attempt fails.
                SetLocation(specificLocation);
                SetSplitTunneling();

                // Assigning through the property disposes the previous connect's source.
                ConnectionCancellationTokenSource = new CancellationTokenSource();

                // Check for another active VPN off the caller's thread.
                UILib.Extensions.TaskExtensions.FireAndForgetSafeAsync(Task.Run(() =>
                {
                    externalVpn = GetActiveVpnConnectionName();
                    if (!string.IsNullOrEmpty(externalVpn))
                    {
                        _logger.LogWarning($"External VPN connection detected: {externalVpn}");
                    }
                }, ConnectionCancellationTokenSource.Token), null);

                _telemetryService.AddBreadcrumbs("Initialising VPN connection", TelemetryLevel.Info);
                List<KeyValuePair<string, string>> connectingTagProperties = [];
                var tagProperties = _telemetryTagProvider.GetVpnConnectionTagProperties(ConnectionStatus.Connecting);
                if (tagProperties?.Any() == true)
                {
                    connectingTagProperties.AddRange(tagProperties);
                }

                // Reconnect attempts are recorded under their own event name and carry the current
                // attempt count.
                var attemptState = isFromReconnectTask ? "reconnecting" : "connecting";
                var attemptEventName = isFromReconnectTask ? "VPN Reconnecting" : "VPN Connecting";
                if (isFromReconnectTask)
                {
                    connectingTagProperties.Add(new KeyValuePair<string, string>("reconnection_attempts", _reconnectAttempts.ToString()));
                }

                connectingTagProperties.Add(new KeyValuePair<string, string>("connecting_state", attemptState));
                _telemetryService.RecordEvent(attemptEventName, connectingTagProperties, null, TelemetryLevel.Info);

                var locationComponent = GetSDKLocationComponent(specificLocation);

                // We cannot receive events while there can be an active connection
                // Such cases should wait for termination requests first
                _allowReconnectOnConnectionStatusChanged = false;
                // Cleared here so only a PQC cleanup reported during this SDK.Connect affects the
                // result.
                _pqcCleanupPending = false;

                var stopwatch = Stopwatch.StartNew();
                try
                {
                    if (_settingsManager.Settings.Vpn.ConnectionProtocol == NetworkConnectionType.Auto)
                    {
                        await SDK.Connect(locationComponent, connectionSettings, ConnectionCancellationTokenSource.Token);
                    }
                    else
                    {
                        // First throws if no configuration matches the selected protocol; that
                        // exception then goes to HandleException like any other.
                        await SDK.Connect(locationComponent, connectionSettings.First(x => x.ConnectionType == _settingsManager.Settings.Vpn.ConnectionProtocol), ConnectionCancellationTokenSource.Token);
                    }
                }
                finally
                {
                    stopwatch.Stop();
                }

                // SDK_ErrorRaised set the flag during this connect. Disconnecting leaves the SDK
                // disconnected, so the finally block below schedules a reconnect, and trackConnect
                // stays null so the flush records no successful connect.
                if (_pqcCleanupPending)
                {
                    // The SDK already disconnected because the PQC handshake failed;
                    // do not complete the connect normally.
                    _logger.LogWarning("PQC cleanup pending: disconnecting so auto-reconnect can retry.");
                    try
                    {
                        await SDK.Disconnect();
                    }
                    catch (Exception fex) { _logger.LogError(fex, "PQC cleanup pending: disconnect failed."); }
                    return;
                }

                // A connect made to BestAvailableCountry (matched by Id) is rewritten to the
                // concrete location the SDK chose, marked optimal, with IsFastestAvailable set.
                // Disconnect later undoes this.
                if (SDK?.ActiveConnectionInformation?.LocationComponent != null &&
                    _locationService?.CurrentNetworkDestination != null &&
                    _locationService?.CurrentNetworkDestination?.Id == BestAvailableCountry?.Id)
                {
                    _locationService.IsFastestAvailable = true;
                    _locationService.CurrentNetworkDestination = new SingleHopDestination(SDK?.ActiveConnectionInformation?.LocationComponent)
                    {
                        IsOptimalLocation = true
                    };
                }
                else
                {
                    _locationService.IsFastestAvailable = false;
                }
                _allowReconnectOnConnectionStatusChanged = true;

                var elapsedSeconds = stopwatch.Elapsed.TotalSeconds;
                // The count is snapshotted before the reset so telemetry reports "reconnected" and
                // the number of attempts it took.
                var reconnectAttempts = _reconnectAttempts;
                connectedState = reconnectAttempts == 0 ? "connected" : "reconnected";
                trackConnect = properties =>
                {
                    _telemetryService.AddBreadcrumbs("VPN Connected", TelemetryLevel.Info);
                    TrackConnect(connectFrom, elapsedSeconds, reconnectAttempts, properties);
                };
                // Zero will create a new reconnect attempt
                _reconnectAttempts = 0;
            }
            catch (Exception e)
            {
                HandleException(e, specificLocation, reconnect, lastAttempt, connectFrom, externalVpn);
            }
            finally
            {
                // Runs on success and failure alike, so the PQC state gathered during this attempt
                // is cleared either way. With trackConnect null, the flush only clears.
                UIHelper.RunOnDisplayThread(() => FlushConnectTelemetry(trackConnect, connectedState), System.Windows.Threading.DispatcherPriority.Normal);

                // Passing Connecting as the previous state lets DoReconnectAttempt retry unless
                // the user cancelled. Handlers that call StopReconnectAttempts have pushed the
                // counter above the limit, so for them this lands in the exceeded branch.
                if (!SDK.IsConnected && _authenticationState == AuthenticationStatus.Authenticated)
                {
                    DoReconnectAttempt(ConnectionStatus.Connecting, connectFrom);
                }
            }
        }
    }

    /// <summary>
    /// Copies the split tunneling settings into the SDK before each connect. When enabled, it sends
    /// only apps whose cached entry still exists plus the configured domains, in Interactive mode.
    /// When disabled, it sends empty lists and Disabled mode.
    /// </summary>
    private void SetSplitTunneling()
    {
        _logger.LogInformation("ConnectionService::SetSplitTunneling - Setting split tunneling information....");

        if (_settingsManager.Settings.SplitTunneling.IsEnabled)
        {
            SDK.SplitTunnelAllowedApps = _settingsManager.Settings.SplitTunneling
                .ApplicationCache?.Where(app => app.IsExists).Select(app => new SplitTunnelApp(app.DisplayName, app.Path)).ToList();

            SDK.SplitTunnelAllowedDomains = _settingsManager.Settings.SplitTunneling.Domains?
                .Select(domain => new SplitTunnelDomain(domain.DisplayName, domain.IncludeSubDomains)).ToList();

            SDK.SplitTunnelMode = SplitTunnelMode.Interactive;
        }
        else
        {
            SDK.SplitTunnelAllowedApps = new List<SplitTunnelApp>();
            SDK.SplitTunnelAllowedDomains = new List<SplitTunnelDomain>();
            SDK.SplitTunnelMode = SplitTunnelMode.Disabled;
        }

        SDK.IsSplitTunnelEnabled = _settingsManager.Settings.SplitTunneling.IsEnabled;
        _logger.LogInformation($"ConnectionService::SetSplitTunneling - IsSplitTunnelEnabled = {SDK.IsSplitTunnelEnabled}; Apps = {SDK.SplitTunnelAllowedApps?.Count}; Domains = {SDK.SplitTunnelAllowedDomains?.Count}");
    }

    /// <summary>
    /// Persists the chosen destination so ReconnectTask and the dedicated IP startup logic can use
    /// it. Double hop stores entry and exit Ids. Single hop stores country and city, a server Id
    /// only when the inner location is a server, the dedicated IP flag when that server has a
    /// dedicated address, and whether it is the best-available choice. Other location types only
    /// reset the routing mode to single hop.
    /// </summary>
    private void SetLocation(ILocationComponent location)
    {
        var routingMode = VpnRoutingMode.SingleHop;

        if (location is DoubleHopDestination doubleHopDestination)
        {
            routingMode = VpnRoutingMode.DoubleHop;
            _settingsManager.Settings.Vpn.DoubleHop.Entry = doubleHopDestination?.EntryLocation?.Id;
            _settingsManager.Settings.Vpn.DoubleHop.Exit = doubleHopDestination?.ExitLocation?.Id;
        }
        else
        {
            if (location is SingleHopDestination singleHopDestination)
            { 
                _settingsManager.Settings.Vpn.SelectedCountry = singleHopDestination?.CountryCode;
                _settingsManager.Settings.Vpn.SelectedCity = singleHopDestination?.CityCode;
                _settingsManager.Settings.Vpn.SelectedServer =singleHopDestination?.Location is IServer ? location.Id : null;
                _settingsManager.Settings.Vpn.IsDedicatedIp = singleHopDestination?.Location is IServer s && !string.IsNullOrEmpty(s.DedicatedIpAddress);
                if (singleHopDestination.Location is IBestAvailableLocationComponent)
                {
                    _settingsManager.Settings.Vpn.IsOptimalLocation = true;
                }
                else
                {
                    _settingsManager.Settings.Vpn.IsOptimalLocation = false;
                }
            }
        }

        _settingsManager.Settings.Vpn.SelectedRoutingMode = routingMode;
        _settingsManager.Save();
    }

    /// <summary>
    /// Unwraps a UI destination into the component the SDK connects to. Case order matters:
    /// best-available single hop maps to the first network, a VpnLocation inside a wrapper maps to
    /// its City, any other wrapper to its Location, double hop to its exit location, and bare
    /// VpnLocation or VpnServer to their City or Server. Anything else is returned unchanged.
    /// </summary>
    private ILocationComponent GetSDKLocationComponent(ILocationComponent specificLocation)
    {
        return specificLocation switch
        {
            SingleHopDestination { Location: IBestAvailableLocationComponent } => SDK.VpnNetworks[0],
            SingleHopDestination { Location: VpnLocation } singleHopDestination => ((VpnLocation) singleHopDestination.Location).City,
            SingleHopDestination singleHopDestination => singleHopDestination.Location,
            DoubleHopDestination doubleHopDestination => doubleHopDestination.ExitLocation,
            VpnLocation vpnLocation => vpnLocation.City,
            VpnServer vpnServer => vpnServer.Server,
            _ => specificLocation
        };
    }

    /// <summary>
    /// Builds the telemetry measurement name from the selected protocol: WireGuard gives
    /// "vpn_connect_time_WireGuard", and OpenVPN additionally appends the OpenVPN transport
    /// protocol setting.
    /// </summary>
    private string GenerateMeasurementName()
    {
        var protocol = _settingsManager.Settings.Vpn.ConnectionProtocol;
        return protocol switch
        {
            NetworkConnectionType.OpenVpn => $"{"vpn_connect_time"}_{protocol}_{_settingsManager.Settings.Vpn.OpenVpnProtocol}",
            _ => $"{"vpn_connect_time"}_{protocol}",
        };
    }

    /// <summary>
    /// Dispatches on the exception's runtime type and uses the first matching case. Anything
    /// unlisted goes to HandleMiscException, the only handler that receives the external VPN name.
    /// </summary>
    private void HandleException(Exception e, ILocationComponent specificLocation, bool reconnect, bool lastAttempt, ConnectActionType connectFrom, string externalVpn)
    {
        switch (e)
        {
            case InvalidAccountException:
                HandleInvalidAccountException((InvalidAccountException)e, connectFrom);
                break;
            case OperationCanceledException:
                HandleOperationCancelledException((OperationCanceledException)e, connectFrom);
                break;
            case TapAdapterException:
                HandleTapAdapterException((TapAdapterException)e, specificLocation, reconnect, lastAttempt, connectFrom);
                break;
            case DoubleHopException:
                HandleDoubleHopException((DoubleHopException)e, connectFrom);
                break;
            case InvalidServerException:
                HandleInvalidServerException((InvalidServerException)e, connectFrom);
                break;
            case APIException:
                HandleApiException((APIException)e, connectFrom);
                break;
            case ApiTimeoutException:
                HandleApiTimeoutException((ApiTimeoutException)e, connectFrom);
                break;
            case VpnHostServiceFileNotFoundException:
                HandleVpnHostServiceFileNotFoundException((VpnHostServiceFileNotFoundException)e, connectFrom);
                break;
            default:
                HandleMiscException(e, reconnect, lastAttempt, externalVpn, connectFrom);
                break;
        }
    }

    /// <summary>
    /// Stops reconnecting, because retrying cannot fix an account problem. It stores the account
    /// status and publishes it to other subscribers.
    /// </summary>
    private bool HandleInvalidAccountException(InvalidAccountException e, ConnectActionType connectFrom)
    {
        var tagProperties = new List<KeyValuePair<string, string>>
        {
            new("connecting_state", "failed"),
            new("reconnection_attempts", _reconnectAttempts.ToString()),
            new("error_type", "invalid_account_exception"),
            new("from_screen", connectFrom.ToString()),
        };
        TrackConnectError(e, tagProperties);
        
        StopReconnectAttempts();
        UserAccountStatus = e.AccountStatus;

        // Notify listeners of this state so they don't default to expiry stats for account
        _eventAggregator.GetEvent<PubSubEvent<AccountStatus?>>().Publish(e.AccountStatus);

        return true;
    }

    /// <summary>
    /// Offers to install the TAP driver. A successful install retries the same connect with the
    /// same flags. An explicit Cancel records the choice and turns off auto-connect on untrusted
    /// networks in memory. Reconnects are stopped right after the dialog call, whatever the user
    /// picks. Telemetry is recorded only in these two callback branches.
    /// </summary>
    private bool HandleTapAdapterException(TapAdapterException e, ILocationComponent specificLocation, bool reconnect, bool lastAttempt, ConnectActionType connectFrom)
    {
        var tagProperties = new List<KeyValuePair<string, string>>();
        tagProperties.Add(new KeyValuePair<string, string>("error_type", "tapadapter_exception"));
        tagProperties.Add(new KeyValuePair<string, string>("from_screen", connectFrom.ToString()));

        var showInstallButton = new List<DialogAction>
        {
            DialogActionHelper.CreateButton(Strings.InstallNow, ButtonResult.OK, ResourceHelper.SecondaryButton, default, default),
            DialogActionHelper.CreateButton(Strings.TapDriverInstallLater, ButtonResult.Cancel, ResourceHelper.SecondaryButton),
        };
        _dialogService.ShowDialog(Strings.TapInstaller, Strings.TapNotInstalledText, false, showInstallButton, async result =>
        {
            if (result.Result == ButtonResult.OK)
            {
                _telemetryService.AddBreadcrumbs("Installing OpenVPN Tap Adapter", TelemetryLevel.Info);
                var installationResult = await TapInstallOrRepair().ConfigureAwait(false);
                if (installationResult == DriverInstallResult.Success)
                {
                    _telemetryService.AddBreadcrumbs("OpenVPN Tap Adapter successfully installed", TelemetryLevel.Info);
                    
                    tagProperties.Add(new KeyValuePair<string, string>("connecting_state", "retrying"));
                    TrackConnectError(e, tagProperties);
                    
                    // Installation completed: reuse the same connect location from before.
                    await Connect(specificLocation, reconnect, lastAttempt, connectFrom: connectFrom);
                }
            }
            else if (result.Result == ButtonResult.Cancel)
            {
                _telemetryService.AddBreadcrumbs("Manually cancelled OpenVPN Tap Adapter installation", TelemetryLevel.Info);
                
                tagProperties.Add(new KeyValuePair<string, string>("connecting_state", "user_cancelled_install"));
                TrackConnectError(e, tagProperties);
                
                // When explicitly cancelled, stop auto-connecting on untrusted networks.
                if (_settingsManager.Settings.Network.AutoConnectOnUntrusted)
                {
                    _settingsManager.Settings.Network.AutoConnectOnUntrusted = false;
                }
            }
        });
        StopReconnectAttempts();
        
        return true;
    }

    /// <summary>
    /// A cancelled connect (user cancel or a cancelled token) only stops reconnecting, with no
    /// dialog or telemetry.
    /// </summary>
    private bool HandleOperationCancelledException(OperationCanceledException e, ConnectActionType connectFrom)
    {
        StopReconnectAttempts();
        
        return true;
    }

    /// <summary>
    /// Shows the SDK's localized title and message for the double hop error type and stops
    /// reconnecting.
    /// </summary>
    private bool HandleDoubleHopException(DoubleHopException e, ConnectActionType connectFrom)
    {
        _logger.LogError(e, $"Double Hop Exception while connecting to VPN server.");

        var tagProperties = new List<KeyValuePair<string, string>>
        {
            new("connecting_state", "failed"),
            new("reconnection_attempts", _reconnectAttempts.ToString()),
            new("error_type", "doublehop_exception"),
            new("from_screen", connectFrom.ToString()),
        };
        TrackConnectError(e, tagProperties);
        StopReconnectAttempts();

        _dialogService.ShowMessageBox(SDK.GetLocalizedApiErrorTitle(e.ErrorType), SDK.GetLocalizedApiError(e.ErrorType));
        return true;
    }

    /// <summary>
    /// Picks a telemetry category and a dialog by API error type. Inactive subscription and
    /// unverified email get dialogs with a link. Expired or missing tokens are tagged with the
    /// exact error and show no dialog. Any other type shows the generic failure box. Every case
    /// stops reconnecting.
    /// </summary>
    private bool HandleApiException(APIException e, ConnectActionType connectFrom)
    {
        _logger.LogError(e, $"Exception while establishing a connection with VPN server. Error Type {e.ErrorType}");

        var analyticksEvent = "api_exception";
        var errorDetail = string.Empty;
        var errorCategory = string.Empty;
        switch (e.ErrorType)
        {
            case ApiErrorType.AccountIsNotConfigured:
                errorCategory = "inactive_subscription";
                _telemetryService.AddBreadcrumbs(analyticksEvent, TelemetryLevel.Info);
                ShowInactiveSubscriptionDialog();
                break;
            case ApiErrorType.EmailVerificationNeeded:
                errorCategory = "unverified_email_account";
                _telemetryService.AddBreadcrumbs(analyticksEvent, TelemetryLevel.Info);
                ShowUnverifiedEmailAccountDialog();
                break;
            case ApiErrorType.AccessTokenExpired:
            case ApiErrorType.RefreshTokenExpired:
            case ApiErrorType.RefreshTokenDoesNotExist:
            case ApiErrorType.RefreshTokenCorrupted:
                errorCategory = "invalid_token";
                errorDetail = e.ErrorType.ToString();
                _telemetryService.AddBreadcrumbs("Invalid tokens " + analyticksEvent, TelemetryLevel.Info);
                break;
            default:
                _dialogService.ShowMessageBox(Strings.VPNConnectionFailedTitle, Strings.GeneralError);
                break;
        }
        var tagProperties = new List<KeyValuePair<string, string>>
        {
            new("connecting_state", "failed"),
            new("reconnection_attempts", _reconnectAttempts.ToString()),
            new("error_type", analyticksEvent),
            new("from_screen", connectFrom.ToString()),
        };
        if (!string.IsNullOrEmpty(errorCategory))
        {
            tagProperties.Add(new KeyValuePair<string, string>("error_category", errorCategory));
        }
        if (!string.IsNullOrEmpty(errorDetail))
        {
            tagProperties.Add(new KeyValuePair<string, string>("error_detail", errorDetail));
        }

        TrackConnectError(e, tagProperties);
        
        StopReconnectAttempts();
        return true;
    }

    /// <summary>
    /// An API timeout shows a timeout message and stops the reconnect loop instead of retrying.
    /// </summary>
    private bool HandleApiTimeoutException(ApiTimeoutException e, ConnectActionType connectFrom)
    {
        _logger.LogError(e, $"Exception while connecting to API.");

        var tagProperties = new List<KeyValuePair<string, string>>
        {
            new("connecting_state", "failed"),
            new("reconnection_attempts", _reconnectAttempts.ToString()),
            new("error_type", "api_timeout_exception"),
            new("from_screen", connectFrom.ToString()),
        };
        TrackConnectError(e, tagProperties);
        
        _dialogService.ShowMessageBox(Strings.VPNConnectionFailedTitle, Strings.TimeoutException);
        StopReconnectAttempts();
        return true;
    }

    /// <summary>
    /// A missing host service file is reported with the generic error box and ends reconnecting.
    /// </summary>
    private bool HandleVpnHostServiceFileNotFoundException(VpnHostServiceFileNotFoundException e, ConnectActionType connectFrom)
    {
        _logger.LogError(e, $"VpnHostService file not found while connecting.");

        var tagProperties = new List<KeyValuePair<string, string>>
        {
            new("connecting_state", "failed"),
            new("reconnection_attempts", _reconnectAttempts.ToString()),
            new("error_type", "vpnhostservice_notfound_exception"),
            new("from_screen", connectFrom.ToString()),
        };
        TrackConnectError(e, tagProperties);
        
        _dialogService.ShowMessageBox(Strings.VPNConnectionFailedTitle, Strings.GeneralError);
        StopReconnectAttempts();
        return true;
    }

    /// <summary>
    /// Records the invalid server failure, stops reconnecting and shows the double hop "servers not
    /// found" message box.
    /// </summary>
    private bool HandleInvalidServerException(InvalidServerException e, ConnectActionType connectFrom)
    {
        _logger.LogError(e, $"Invalid server exception while connecting to VPN server.");
        
        var tagProperties = new List<KeyValuePair<string, string>>
        {
            new("connecting_state", "failed"),
            new("reconnection_attempts", _reconnectAttempts.ToString()),
            new("error_type", "invalid_server_exception"),
            new("from_screen", connectFrom.ToString()),
        };
        TrackConnectError(e, tagProperties);
        StopReconnectAttempts();

        _dialogService.ShowMessageBox(Strings.ApiErrorDoubleHopServersNotFoundTitle, Strings.ApiErrorDoubleHopServersNotFound);

        return true;
    }

    /// <summary>
    /// Handles failures that may be transient. Reconnect attempts stay silent and are tagged
    /// "transient_exception" until the last one. Cancellations are not recorded, and an
    /// authentication failure gets its own message.
    /// </summary>
    private bool HandleMiscException(Exception e, bool reconnect, bool lastAttempt, string externalVpn, ConnectActionType connectFrom)
    {
        // The box is suppressed only for a non-final attempt with reconnect set and auto-reconnect
        // on. For example, reconnect=true, AutoReconnect=true and lastAttempt=false gives false;
        // the same failure with lastAttempt=true gives true.
        var showMessageBoxException = !(reconnect && _settingsManager.Settings.Network.AutoReconnect) ||
                                      (reconnect && lastAttempt);

        var tagProperties = new List<KeyValuePair<string, string>>();
        tagProperties.Add(new KeyValuePair<string, string>("external_vpn_connected", string.IsNullOrEmpty(externalVpn) ? "Disconnected" : "Connected"));
        tagProperties.Add(new KeyValuePair<string, string>("from_screen", connectFrom.ToString()));
        if (!showMessageBoxException)
        {
            tagProperties.Add(new KeyValuePair<string, string>("error_type", "transient_exception"));
        }
        tagProperties.Add(new KeyValuePair<string, string>("connecting_state", "failed"));
        tagProperties.Add(new KeyValuePair<string, string>("reconnection_attempts", _reconnectAttempts.ToString()));
        if (e is not OperationCanceledException)
        {
            TrackConnectError(e, tagProperties);
        }

        if (showMessageBoxException)
        {
            _logger.LogError(e, "Exception while connecting to a VPN server.");
            _dialogService.ShowMessageBox(Strings.VPNConnectionFailedTitle, e is VPNAuthenticationException ? Strings.AuthenticationFailure : Strings.GeneralError);
        }

        return true;
    }

    /// <summary>
    /// Double hop cannot run over the Standard protocol, the only one without a double hop
    /// configuration in the private Connect.
    /// </summary>
    private bool IsSupportedProtocolSelected(ILocationComponent location)
    {
        return location is not DoubleHopDestination || _settingsManager.Settings.Vpn.ConnectionProtocol != NetworkConnectionType.Standard;
    }

    /// <summary>
    /// Checked before anything is built or saved. A null location or double hop over Standard shows
    /// a message and ends the connect quietly, though the caller's finally block may still schedule
    /// a reconnect.
    /// </summary>
    private bool CanProceed(ILocationComponent location)
    {
        if (location == null)
        {
            _dialogService.ShowMessageBox(Strings.Warning, Strings.NoLocationSpecified);
            return false;
        }
        if (!IsSupportedProtocolSelected(location))
        {
            _telemetryService.AddBreadcrumbs("Unsupported protocol used for connecting with Double hop", TelemetryLevel.Info);
            _dialogService.ShowMessageBox(Strings.UnsupportedProtocol, Strings.UnsupportedProtocolMessage);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Pushes the counter one past the limit. For example, with ReconnectTries 3 it becomes 4, so
    /// DoReconnectAttempt's "4 &lt; 3" check fails and it takes the exceeded branch, which resets
    /// the counter to 0.
    /// </summary>
    private void StopReconnectAttempts()
    {
        _reconnectAttempts = _settingsManager.Settings.Network.ReconnectTries + 1;
    }

    private void ShowInactiveSubscriptionDialog()
    {
        // The resource text holds a literal backslash-n sequence, replaced here with real line
        // breaks; OK opens the signup page.
        _dialogService.ShowDialog(
            Strings.NoActiveSubscriptionTitle,
            Strings.NoActiveSubscriptionText.Replace("\\n", Environment.NewLine),
            false,
            new List<DialogAction>()
            {
                DialogActionHelper.CloseButton(),
                DialogActionHelper.CustomOkButton(Strings.ReSubscribeBtnText)
            },
            dr =>
            {
                if (dr.Result.Equals(ButtonResult.OK))
                {
                    ProcessUtils.LaunchUrl(Strings.SignupUrl);
                }
            });
    }

    private void ShowUnverifiedEmailAccountDialog()
    {
        // Same pattern as the subscription dialog; OK opens the account verification page.
        _dialogService.ShowDialog(
            Strings.VerifyYourEmailAddressTitle,
            Strings.VerifyYourEmailAddressText.Replace("\\n", Environment.NewLine),
            false,
            new List<DialogAction>()
            {
                DialogActionHelper.CloseButton(),
                DialogActionHelper.CustomOkButton(Strings.AccountCenterBtnText)
            },
            dr =>
            {
                if (dr.Result.Equals(ButtonResult.OK))
                {
                    ProcessUtils.LaunchUrl(Strings.AccountVerificationURL);
                }
            });
    }

    /// <summary>
    /// Records the connect duration as a performance measurement. It is tagged with the origin,
    /// connected or reconnected state, attempt count, PQC tags passed from the flush, the active
    /// server's features and Id, PQC endpoint probe data and the SDK's connected-state tags.
    /// </summary>
    private void TrackConnect(ConnectActionType connectFrom, double connectionTimeInSeconds, int reconnectAttempts, KeyValuePair<string, string>[] properties = null)
    {
        var propertyValues = new List<KeyValuePair<string, string>>
        {
            new("from_screen", connectFrom.GetDescription()),
            new("connecting_state", reconnectAttempts == 0 ? "connected" : "reconnected"),
            new("reconnection_attempts", reconnectAttempts.ToString()),
        };

        if (properties != null)
        {
            propertyValues.AddRange(properties);
        }

        List<KeyValuePair<string, object>>? measurementValues = null;

        // Server features
        if (SDK?.ActiveConnectionInformation?.LocationComponent is IServer server)
        {
            var featuresList = new VpnServer(server).FeaturesList;
            foreach (var (key, _) in featuresList)
            {
                propertyValues.Add(new KeyValuePair<string, string>($"feature_{key}", "true"));
            }
            propertyValues.Add(new KeyValuePair<string, string>("server", server.Id));
        }

        var (quantumTags, quantumMeasurements) = TelemetryTagProvider.GetPqcEndpointProbeProperties(SDK?.ActiveConnectionInformation?.QuantumEncryption?.EndpointProbe);
        propertyValues.AddRange(quantumTags);
        measurementValues = quantumMeasurements;

        var tagProperties = _telemetryTagProvider.GetVpnConnectionTagProperties(ConnectionStatus.Connected);
        if (tagProperties?.Any() == true)
        {
            propertyValues.AddRange(tagProperties);
        }

        _telemetryService.RecordMeasurements(GenerateMeasurementName(), connectionTimeInSeconds, TelemetryMeasurementUnit.Duration, propertyValues, measurementValues, "performance");
    }

    /// <summary>
    /// Records a connect failure with the SDK's disconnected-state tags, the caller's tags and the
    /// current destination's location features. For WireGuard or Auto it adds the PQC status: the
    /// last status from the SDK, overridden to "Failed" when the exception carries a quantum
    /// encryption error, or "NotAttempted" when nothing was reported.
    /// </summary>
    private void TrackConnectError(Exception? exception, List<KeyValuePair<string, string>>? additionalTags = null)
    {
        var propertyValues = new List<KeyValuePair<string, string>>
        {
            new("error_context", "vpn_connection"),
            new("exception_message", exception?.Message),
        };

        var tagProperties = _telemetryTagProvider.GetVpnConnectionTagProperties(ConnectionStatus.Disconnected);
        if (tagProperties?.Any() == true)
        {
            propertyValues.AddRange(tagProperties);
        }

        if (additionalTags?.Any() == true)
        {
            propertyValues.AddRange(additionalTags);
        }

        List<KeyValuePair<string, object>>? measurementValues = null;
        var sdkLocationComponent = GetSDKLocationComponent(_locationService.CurrentNetworkDestination);
        var locationFeaturesTagProperties = _telemetryTagProvider.GetLocationFeaturesTagProperties(sdkLocationComponent);
        if (locationFeaturesTagProperties?.Any() == true)
        {
            propertyValues.AddRange(locationFeaturesTagProperties);
        }

        var protocol = _settingsManager.Settings.Vpn.ConnectionProtocol;
        if (protocol is NetworkConnectionType.WireGuard or NetworkConnectionType.Auto)
        {
            string? quantumStatus;

            lock (_telemetryLock)
            {
                quantumStatus = _quantumEncryptionStatus;
            }

            if ((exception as ConnectionException)?.QuantumEncryptionError != null)
            {
                quantumStatus = "Failed";
            }

            propertyValues.Add(new KeyValuePair<string, string>("quantum_encryption_status", quantumStatus ?? "NotAttempted"));

            var (quantumTags, quantumMeasurements) = TelemetryTagProvider.GetPqcFailureProperties((exception as ConnectionException)?.QuantumEncryptionError);
            propertyValues.AddRange(quantumTags);

            measurementValues = quantumMeasurements;
        }

        _telemetryService.RecordException(exception, propertyValues, measurementValues);
    }

    /// <summary>
    /// Consumes the PQC state gathered since the last flush: records every failed PQC attempt
    /// that a later attempt recovered from, and passes the final PQC state to the caller's
    /// connect tracking.
    /// </summary>
    private void FlushConnectTelemetry(Action<KeyValuePair<string, string>[]>? trackConnect, string? connectedState)
    {
        try
        {
            List<Exception> failures;
            string? status;
            Exception? error;

            // The state is copied and cleared under the lock in one step, so each attempt's PQC
            // results are reported once. They are cleared even after a failed connect, so stale
            // failures do not attach to a later success.
            lock (_telemetryLock)
            {
                failures = _pqcFailures.ToList();
                status = _quantumEncryptionStatus;
                error = _quantumEncryptionError;
                _pqcFailures.Clear();
                _quantumEncryptionStatus = null;
                _quantumEncryptionError = null;
            }

            if (trackConnect == null)
            {
                return;
            }

            if (failures.Count > 0)
            {
                // PQC was attempted but a later attempt connected us.
                _logger.LogWarning("Connected after PQC failed on {Count} attempt(s).", failures.Count);

                foreach (var failure in failures)
                {
                    _telemetryService.AddBreadcrumbs("PQC attempt failed: " + failure.GetType().Name + ": " + failure.Message, TelemetryLevel.Debug);
                }

                // Tags and measurements come from the most recent failure; earlier failures appear
                // only as breadcrumbs above.
                var (attemptTags, attemptMeasurements) = TelemetryTagProvider.GetPqcFailureProperties(failures[^1]);
                _telemetryService.RecordEvent("PQC Attempt Failed", [
                    new("error_detail", TruncatedFirstLine(failures[^1].Message)),
                    new("is_pqc_error", "true"),
                    new("protocol", SDK.ActiveConnectionInformation?.Protocol.ToString() ?? _settingsManager.Settings.Vpn.ConnectionProtocol.ToString()),
                    new("connecting_state", connectedState),
                    .. attemptTags,
                ], attemptMeasurements, TelemetryLevel.Info);
            }

            var tags = new List<KeyValuePair<string, string>>();
            if (status != null)
            {
                tags.Add(new KeyValuePair<string, string>("quantum_encryption_status", status));
            }
            if (error != null)
            {
                tags.Add(new KeyValuePair<string, string>("error_detail", TruncatedFirstLine(error.Message)));
            }

            trackConnect(tags.ToArray());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record PQC telemetry.");
        }
    }

    /// <summary>
    /// Tracks the PQC outcome of the current connect. Running is ignored. A
    /// QuantumEncryptionDisabledException records "Disabled" without an error and without adding to
    /// the failure list. Success records "Applied". Any other status records "Failed", with the
    /// error kept and added to the failure list only for Failed with an exception.
    /// </summary>
    private void SDK_QuantumEncryptionStatusChanged(object? sender, OperationStatus status, Exception? ex)
    {
        try
        {
            // Progress event fired when Connect() starts; discard.
            if (status == OperationStatus.Running)
            {
                return;
            }

            lock (_telemetryLock)
            {
                if (ex is QuantumEncryptionDisabledException)
                {
                    _quantumEncryptionStatus = "Disabled";
                    _quantumEncryptionError = null;
                    return;
                }

                _quantumEncryptionStatus = status == OperationStatus.Success ? "Applied" : "Failed";
                _quantumEncryptionError = status == OperationStatus.Failed ? ex : null;

                if (status == OperationStatus.Failed && ex != null)
                {
                    // Keep every failure: FlushConnectTelemetry reports them if a later attempt recovers.
                    _pqcFailures.Add(ex);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to handle quantum encryption status {Status}.", status);
        }
    }

    /// <summary>
    /// Only a ConnectionError whose system exception carries a boxed true under "PqcCleanupPending"
    /// sets the flag; other errors are ignored here. The flag is then read by the private Connect
    /// after SDK.Connect returns and by the status handler.
    /// </summary>
    private void SDK_ErrorRaised(object? sender, ISDKError error)
    {
        try
        {
            // The SDK tore down the tunnel because the PQC handshake failed; the pending
            // flag keeps the connect from being reported as successful.
            var ex = (error as ConnectionError)?.SystemException;
            if (ex?.Data["PqcCleanupPending"] is true)
            {
                _pqcCleanupPending = true;

                _logger.LogError(ex, "PQC cleanup pending: traffic is blocked until disconnect.");
                _telemetryService.RecordException(ex,
                    [new("is_pqc_error", "true")],
                    [new("PqcConnectId", ex.Data["PqcConnectId"]), new("PqcCleanupPending", true)]);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to handle SDK error.");
        }
    }

    /// <summary>
    /// Any failure from the SDK check is logged and returned as null, which callers treat as "no
    /// external VPN".
    /// </summary>
    private string? GetActiveVpnConnectionName()
    {
        try
        {
            return SDK.GetActiveVpnConnectionName();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Error checking external vpn connection.");
        }
        return null;
    }

    /// <summary>
    /// Returns the text before the first line feed, without a trailing carriage return:
    /// "Timeout\r\nat X" gives "Timeout", a single-line message is returned whole, and null stays
    /// null.
    /// </summary>
    internal static string? TruncatedFirstLine(string? message)
    {
        // Keeps the first line only.
        return message?.Split('\n')[0].TrimEnd('\r');
    }

    /// <summary>
    /// Uses a message box when the main window is visible, otherwise a tray balloon, so the notice
    /// is seen either way.
    /// </summary>
    private void ShowDedicatedIpUnavailableNotification()
    {
        try
        {
            if (Application.Current?.MainWindow?.IsVisible == true)
            {
                _dialogService.ShowMessageBox(Strings.DedicatedIpUnavailableTitle, Strings.DedicatedIpUnavailableMessage);
            }
            else
            {
                NotificationIcon.ShowImmediate(Strings.DedicatedIpUnavailableTitle,
                    Strings.DedicatedIpUnavailableMessage, ToolTipIcon.Info);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error notifying the user that their dedicated IP was revoked.");
        }
    }

    /// <summary>
    /// Warns via a tray balloon when split tunneling is on and cached apps are missing. It uses a
    /// singular message with the first app's name for one app and a general one for several.
    /// Clicking restores the window and opens the split tunneling settings tab with the first
    /// missing app.
    /// </summary>
    private void HandleUnavailableSplitTunneledApps()
    {
        if (!_settingsManager.Settings.SplitTunneling.IsEnabled)
        {
            return;
        }

        var unavailableApps = _appCacheManager.GetUnavailableApps();
        if (unavailableApps.Any())
        {
            _telemetryService.AddBreadcrumbs("Some split tunneling apps are no longer available.", TelemetryLevel.Info);
            NotificationIcon.ShowImmediate(Strings.SplitTunnelingAppUnavailableTitle,
                unavailableApps.Count() > 1 ? Strings.SplitTunnelingApplicationsUnavailable : string.Format(Strings.SplitTunnelingApplicationUnavailable, unavailableApps.FirstOrDefault()?.DisplayName),
                ToolTipIcon.Info,
                () => {
                    if (_settingsManager.Settings?.Window.WindowState == WindowState.Minimized)
                    {
                        UILib.Utils.WindowHelper.ShowWindow(WindowState.Normal);
                    }
                    else
                    {
                        UILib.Utils.WindowHelper.ShowWindow(_settingsManager.Settings?.Window.WindowState ?? WindowState.Normal);
                    }
                    _eventAggregator?.GetEvent<SelectedModuleEvent>().Publish(ScreenType.Settings);
                    _eventAggregator?.GetEvent<SelectedSettingsTabEvent>().Publish(SettingType.SplitTunneling);
                    _eventAggregator?.GetEvent<SplitTunnelingUnavailableAppsDetectedEvent>().Publish(unavailableApps.FirstOrDefault());
                });
        }
    }

    /// <summary>
    /// Auto-connects when the current network is untrusted, the option is on, the SDK is fully
    /// disconnected and the user is authenticated. It reads the SDK's current trust level rather
    /// than the event argument, so Settings_Network_PropertyChanged can reuse it. Dedicated IP
    /// destinations go through the pending refresh path.
    /// </summary>
    private async void SDK_Networking_TrustLevelChanged(object sender, TrustLevel args)
    {
        try
        {
            // If we have it marked as trusted then we should skip any reconnecting logic
            if (SDK.Networking.TrustLevel == TrustLevel.Untrusted &&
                _settingsManager.Settings.Network.AutoConnectOnUntrusted &&
                CanConnect(false) &&
                _authenticationState == AuthenticationStatus.Authenticated)
            {
                if (_settingsManager.Settings.Vpn.IsDedicatedIp)
                {
                    BeginPendingDedicatedIpStartupConnect("untrusted network");
                }
                else
                {
                    _telemetryService.AddBreadcrumbs("Initiating auto-connect on untrusted network.", TelemetryLevel.Info);
                    await Connect(ConnectActionType.Autosecure);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during auto-connect on untrusted network.");
        }
    }

    /// <summary>
    /// The SDK's kill switch mode feeds IsInternetKilled, so it is re-raised when that property
    /// changes.
    /// </summary>
    private void SDK_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.Equals(nameof(ISDKInternal.KillSwitch)))
        {
            RaisePropertyChanged("IsInternetKilled");
        }
    }

    /// <summary>
    /// Turning the option on while already disconnected on an untrusted network raises no trust
    /// event, so the trust rule is re-evaluated here directly.
    /// </summary>
    private void Settings_Network_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(_settingsManager.Settings.Network.AutoConnectOnUntrusted))
        {
            // Some circumstances will not fire the previous events when things haven't changed (i.e: auto connect on untrusted network = true & already disconnected as untrusted network).
            SDK_Networking_TrustLevelChanged(this, SDK.Networking.TrustLevel);
        }
    }

    /// <summary>
    /// Builds the display name used in the confirmation prompt. A null or best-available location
    /// gives "fastest available", double hop gives exit then entry, and a country gives its name. A
    /// city, or any location flagged optimal, gives "City, Country", falling back to "fastest
    /// available" without a city name. Anything else gives its Id.
    /// </summary>
    private string? GetLocationFormattedName(ILocationComponent? locationComponent, bool isOptimalLocation = false)
    {
        if (locationComponent == null)
        {
            return Strings.FastestAvailable;
        }
        
        if (locationComponent is DoubleHopDestination doubleHop)
        {
            var entryLocation = LocationToStringFormatter.Format(doubleHop.EntryLocation);
            var exitLocation = LocationToStringFormatter.Format(doubleHop.ExitLocation);
            return string.Format(Strings.DoubleHopConfirmationFormat, exitLocation, entryLocation);
        }

        var baseLocationComponent = locationComponent;
        if (locationComponent is SingleHopDestination single)
        {
            baseLocationComponent = single.Location;
        }

        if (baseLocationComponent == null)
        {
            return Strings.FastestAvailable;
        }

        if (baseLocationComponent is IBestAvailableLocationComponent)
        {
            return Strings.FastestAvailable;
        }

        if (baseLocationComponent is ICountry)
        {
            return baseLocationComponent.CountryName ?? "";
        }
        
        // isOptimalLocation lets a resolved fastest server be shown by its city, for example
        // "Paris, France", rather than by its Id.
        if (isOptimalLocation || baseLocationComponent is ICity)
        {
            return baseLocationComponent.CityName != null ? $"{baseLocationComponent.CityName}, {baseLocationComponent.CountryName}" : Strings.FastestAvailable;
        }

        return baseLocationComponent.Id.ToString();
    }
}
