/*
 * Drives the split tunneling settings page: it opens the add-application and add-domain dialogs,
 * switches tabs when the cached lists change, and keeps the on/off switch, the SDK and the saved
 * settings in agreement. Turning split tunneling on turns off both local-network blocking options,
 * and turning it off restores them from the saved network settings. Both blocking options read and
 * write SDK state directly, and they act only when the SDK is elevated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELVINIX.Common.Bindings;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Services;
using CyviNor.Settings;
using CyviNor.ViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using AppResources = MELVINIX.Assets.Strings;

namespace CyviNor.Modules.Settings.ViewModels;

internal class SplitTunnelingViewModel : BindableProperty
{
    /// <summary>
    /// These dialog names are passed to the dialog service, so they must match the names under
    /// which those dialogs are registered.
    /// </summary>
    private const string AddDomainView = "AddDomainView";
    private const string AddApplicationView = "AddApplicationView";

    private readonly IDialogService _dialogService;
    private readonly DomainCacheManager _domainCacheManager;
    private readonly AppCacheManager _appCacheManager;
    private readonly IEventAggregator _eventAggregator;
    public SplitTunnelingViewModel(ISDKInternal sdk, AppSettingsManager settingsManager, IDialogService dialogService, DomainCacheManager domainCacheManager, AppCacheManager appCacheManager, IEventAggregator eventAggregator)
    {
        SettingsManager = settingsManager;
        SDK = sdk;
        _dialogService = dialogService;
        _domainCacheManager = domainCacheManager;
        _appCacheManager = appCacheManager;
        _eventAggregator = eventAggregator;

        // Maps each split tunneling type to the command that opens its add dialog.
        SplitTunnelingTypes = new Dictionary<SplitTunnelingType, DelegateCommand>
        {
            { SplitTunnelingType.Application, new DelegateCommand(OnAddApplication) },
            { SplitTunnelingType.Domain, new DelegateCommand(OnAddDomain) },
        };

        // Set is called directly rather than through the property. That way, loading the saved
        // value does not touch the LAN options, push the value to the SDK, or save the settings
        // again.
        Set(settingsManager.Settings.SplitTunneling.IsEnabled, nameof(IsSplitTunnelingOn));

        _domainCacheManager.DomainListChanged += () => { SelectedTabIndex = 1; };
        _appCacheManager.ApplicationListChanged += () =>
        {
            SelectedTabIndex = 0;
            // Only cached applications whose IsExists is true are handed to the SDK, as a new list
            // rebuilt each time the application list changes.
            SDK.SplitTunnelAllowedApps = settingsManager.Settings.SplitTunneling.ApplicationCache
                .Where(app => app.IsExists).Select(app => new VpnSDK.Common.Settings.SplitTunnelApp(app.DisplayName, app.Path)).ToList();
        };
        _eventAggregator.GetEvent<SplitTunnelingUnavailableAppsDetectedEvent>().Subscribe(a => SelectedTabIndex = 0);

        SelectedTabIndex = 0;
    }

    public int SelectedTabIndex
    {
        get => Get(nameof(SelectedTabIndex), 0);
        set => Set(value, nameof(SelectedTabIndex));
    }

    public AppSettingsManager SettingsManager { get; }

    public Dictionary<SplitTunnelingType, DelegateCommand> SplitTunnelingTypes { get; }

    public ISDKInternal SDK { get; set; }

    public bool IsSplitTunnelingOn
    {
        get => Get(nameof(IsSplitTunnelingOn), false);
        set
        {
            if (value)
            {
                if (BlockLANWhenConnected || BlockLANWhenDisconnected)
                {
                    // The message names both options when both are on; otherwise it names only the
                    // one that is on.
                    var message = BlockLANWhenConnected && BlockLANWhenDisconnected
                        ? string.Format(AppResources.SplitTunnelingDisablingLanSettingsText, AppResources.BlockLANWhenConnected, AppResources.BlockLANWhenDisconnected)
                        : string.Format(AppResources.SplitTunnelingDisablingLanSettingText, BlockLANWhenConnected ? AppResources.BlockLANWhenConnected : AppResources.BlockLANWhenDisconnected);

                    _dialogService.ShowMessageBox(AppResources.BackgroundChangesTitle, message);

                    // The options are cleared after the message is shown, and both setters do
                    // nothing without elevation.
                    BlockLANWhenConnected = false;
                    BlockLANWhenDisconnected = false;
                }
            }
            else
            {
                // restore BlockLan Settings
                BlockLANWhenConnected = SettingsManager.Settings.Network.BlockNetworkInterfaces;
                // The values come from saved settings rather than the SDK, because turning split
                // tunneling on has already cleared the SDK values.
                BlockLANWhenDisconnected = SettingsManager.Settings.Network.KillSwitch == KillSwitchType.BlockNetworkInterfaces;
            }

            // The order matters: the LAN options change first, and then the stored flag, the SDK
            // and the saved settings are updated.
            Set(value, nameof(IsSplitTunnelingOn));
            SDK.IsSplitTunnelEnabled = value;
            SettingsManager.Settings.SplitTunneling.IsEnabled = value;
            SettingsManager.Save();
        }
    }

    internal bool BlockLANWhenDisconnected
    {
        get => SDK.IsElevated & SDK.KillSwitch == KillSwitchType.BlockNetworkInterfaces;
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
                // Turning the LAN block off keeps any active kill switch as Strict: for example,
                // BlockNetworkInterfaces becomes Strict, while Off stays Off.
                SDK.KillSwitch = SDK.KillSwitch != KillSwitchType.Off ? KillSwitchType.Strict : KillSwitchType.Off;
            }
        }
    }

    internal bool BlockLANWhenConnected
    {
        get => SDK.IsElevated & !SDK.AllowLocalAdaptersWhenConnected;
        set
        {
            if (!SDK.IsElevated)
            {
                return;
            }

            // Blocking LAN while connected is the inverse of the SDK's
            // AllowLocalAdaptersWhenConnected flag.
            SDK.AllowLocalAdaptersWhenConnected = !value;
        }
    }

    private void OnAddDomain()
    {
        _dialogService.ShowDialog(AddDomainView);
    }

    private void OnAddApplication()
    {
        _dialogService.ShowDialog(AddApplicationView);
    }
}
