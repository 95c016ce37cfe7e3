/*
 * Shows the connection settings as bindable properties that write to the VPN SDK and to
 * `SettingsManager.Settings.Network`, saving after each change. Every protection except
 * auto-reconnect needs elevation: without it the getters return false and the setters do nothing.
 * The kill switch is a single `SDK.KillSwitch` value shown through two bool properties. SDK
 * property-change events re-raise these properties so the view follows changes made elsewhere. At
 * construction, a stored protocol that is no longer enabled is replaced with the first enabled
 * one.
 */
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Linq;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Events;
using CyviNor.Extensions;
using CyviNor.Services;
using CyviNor.Services.Dialogs;
using UILib.Utils;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace CyviNor.Modules.Settings.ViewModels;

#region Connections tab view model

public class ConnectionSettingsViewModel : BindableBase
{
    private readonly ITelemetryService _telemetryService;
    private readonly IDialogService _dialogService;
    private readonly DomainCacheManager _domainCacheManager;
    /// <summary>
    /// Cached copies of the stored network flags; the two leak-protection getters also require
    /// elevation.
    /// </summary>
    private bool _autoReConnect, _dnsLeakProtection, _ipv6LeakProtection;

    public ConnectionSettingsViewModel(ISDKInternal sdk,
        AppSettingsManager settingsManager,
        IDialogService dialogService,
        DomainCacheManager domainCacheManager,
        ITelemetryService telemetryService)
    {
        Guard.Requires.NotNull(sdk, nameof(sdk));
        Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
        Guard.Requires.NotNull(dialogService, nameof(dialogService));
        Guard.Requires.NotNull(domainCacheManager, nameof(domainCacheManager));
        Guard.Requires.NotNull(telemetryService, nameof(telemetryService));

        SDK = sdk;
        _dialogService = dialogService;
        _domainCacheManager = domainCacheManager;
        _telemetryService = telemetryService;
        SettingsManager = settingsManager;
        SDK.PropertyChanged += SDK_PropertyChanged;

        _autoReConnect = SettingsManager.Settings.Network.AutoReconnect;
        _dnsLeakProtection = SettingsManager.Settings.Network.DNSLeakProtection;
        _ipv6LeakProtection = SettingsManager.Settings.Network.IPv6LeakProtection;

        // Only protocols whose dictionary value is true count as available.
        var availableProtocols = SDK.AvailableProtocols.Where(x => x.Value)
                            .Select(x => x.Key).ToList();


        // Doesn't have the current protocol, update it
        if (!SDK.AvailableProtocols.Where(x => x.Value)
                             .Any(x => x.Key.Equals(settingsManager.Settings.Vpn.ConnectionProtocol)))
        {
            // The first enabled protocol in the dictionary's enumeration order becomes the stored
            // protocol, and it is saved at once.
            settingsManager.Settings.Vpn.ConnectionProtocol = availableProtocols.First();
            settingsManager.Save(false);
        }
    }

    public AppSettingsManager SettingsManager { get; }

    public bool AutoReConnect
    {
        get => _autoReConnect;
        set
        {
            // There is no equality check, so every assignment logs a breadcrumb, raises and saves,
            // even when the value is unchanged.
            _telemetryService.AddBreadcrumbs($"Auto-reconnect value set to {value}");
            SetProperty(ref _autoReConnect, value);
            SettingsManager.Settings.Network.AutoReconnect = value;
            SettingsManager.Save(false);
        }
    }

    public bool KillSwitch
    {
        // True for any mode except `Off`, including `BlockNetworkInterfaces`.
        get => SDK.IsElevated && SDK.KillSwitch != KillSwitchType.Off;
        set
        {
            if (!SDK.IsElevated)
            {
                return;
            }

            if (value)
            {
                // Turning the switch on selects `Strict`, which also replaces an active
                // `BlockNetworkInterfaces`.
                SDK.KillSwitch = KillSwitchType.Strict;
            }
            else
            {
                SDK.KillSwitch = KillSwitchType.Off;
                // `Off` also ends LAN blocking, so that property is raised as well.
                RaisePropertyChanged(nameof(BlockLANWhenDisconnected));
            }

            _telemetryService.AddBreadcrumbs($"Kill switch value set to {value}");

            RaisePropertyChanged();
            // Stores the SDK's resulting mode rather than the incoming bool.
            SettingsManager.Settings.Network.KillSwitch = SDK.KillSwitch;
            SettingsManager.Save(false);
        }
    }

    public bool BlockLANWhenDisconnected
    {
        get => SDK.IsElevated && SDK.KillSwitch == KillSwitchType.BlockNetworkInterfaces;
        set
        {
            if (!SDK.IsElevated)
            {
                return;
            }

            if (value)
            {
                SDK.KillSwitch = KillSwitchType.BlockNetworkInterfaces;
            }
            else
            {
                // The `KillSwitch` getter still sees the current mode here. From
                // `BlockNetworkInterfaces` it returns true, so the mode falls back to `Strict`;
                // from `Off` it stays `Off`.
                SDK.KillSwitch = KillSwitch ? KillSwitchType.Strict : KillSwitchType.Off;
            }

            _telemetryService.AddBreadcrumbs($"Block LAN traffic value set to {value}");

            RaisePropertyChanged();
            SettingsManager.Settings.Network.KillSwitch = SDK.KillSwitch;
            SettingsManager.Save(false);
        }
    }

    public bool BlockLANWhenConnected
    {
        // This is the inverse of `AllowLocalAdaptersWhenConnected`. The setter raises nothing
        // itself and relies on the SDK's change event handled in `SDK_PropertyChanged`.
        get => SDK.IsElevated && !SDK.AllowLocalAdaptersWhenConnected;
        set
        {
            if (!SDK.IsElevated)
            {
                return;
            }

            _telemetryService.AddBreadcrumbs($"Block Local Network Interfaces value set to {value}");

            SDK.AllowLocalAdaptersWhenConnected = !value;

            SettingsManager.Settings.Network.BlockNetworkInterfaces = value;
            SettingsManager.Save(false);
        }
    }

    public bool DNSLeakProtection
    {
        get => SDK.IsElevated && _dnsLeakProtection;
        set
        {
            if (!SDK.IsElevated)
            {
                return;
            }

            _telemetryService.AddBreadcrumbs($"DNS leak protection value set to {value}");

            // The field is updated before the SDK, and the SDK setting is stored as its negation,
            // `DisableDNSLeakProtection`.
            SetProperty(ref _dnsLeakProtection, value);

            SDK.DisableDNSLeakProtection = !value;

            SettingsManager.Settings.Network.DNSLeakProtection = value;
            SettingsManager.Save(false);
        }
    }

    public bool IPv6LeakProtection
    {
        get => SDK.IsElevated && _ipv6LeakProtection;
        set
        {
            if (!SDK.IsElevated)
            {
                return;
            }

            _telemetryService.AddBreadcrumbs($"IPv6 leak protection value set to {value}");

            SetProperty(ref _ipv6LeakProtection, value);

            SDK.DisableIPv6LeakProtection = !value;

            SettingsManager.Settings.Network.IPv6LeakProtection = value;
            SettingsManager.Save(false);
        }
    }

    public ISDKInternal SDK { get; set; }


    /// <summary>
    /// Property names are compared as literal strings; `KillSwitch` changes refresh both views of
    /// that single SDK value.
    /// </summary>
    private void SDK_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName.Equals("KillSwitch"))
        {
            RaisePropertyChanged(nameof(KillSwitch));
            RaisePropertyChanged(nameof(BlockLANWhenDisconnected));

            return;
        }

        if (e.PropertyName.Equals("AllowLocalAdaptersWhenConnected"))
        {
            RaisePropertyChanged(nameof(BlockLANWhenConnected));
        }
    }
}

#endregion
