/*
 * Backs the network security settings page and keeps three copies of each option in step: a
 * backing field, the SDK's networking state and the saved app settings. The constructor loads
 * fields from settings, pushes the Ethernet, cellular and trusted Wi-Fi choices into the SDK, and
 * subscribes to trust-level, culture and settings changes so bound text and toggles refresh.
 * Setters record a telemetry breadcrumb, update the SDK where it applies, notify and save.
 * Available Wi-Fi networks are mirrored into a local collection rebuilt on each SDK change, and
 * rescans are throttled by a timer.
 */
using CyviNor.Services;
using CyviNor.ViewModels.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows.Data;
using UILib.Utils;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.Telemetry.Enums;
using Microsoft.Extensions.Logging;

namespace CyviNor.Modules.Settings.ViewModels
{
    public class NetworkSecurityViewModel : BindableBase, IDisposable
    {
        private readonly ITelemetryService _telemetryService;
        private readonly NarratorService _narratorService;

        /// <summary>
        /// Minimum gap between rescans in milliseconds, that is 10 seconds, used as the timer
        /// interval.
        /// </summary>
        private const int _rescanWiFiNetworksAllowedPeriod = 10000;

        private bool _isDisposed;
        private bool _autoConnectOnUntrusted;
        private bool _trustEthernetNetworks;
        private bool _trustCellularNetworks;
        private bool _connectOnCyviNorStartup;
        private bool _isThreatProtectionEnabled;
        /// <summary>
        /// Starts true so the first rescan goes through; the command clears it and the timer's
        /// Elapsed sets it back.
        /// </summary>
        private bool _allowRescanWiFiNetworks = true;
        private string? _selectedWiFiSSID;
        private string? _wifiToTrust;
        private Timer _allowRescanWiFiNetworksTimer = new Timer(_rescanWiFiNetworksAllowedPeriod);
        private DelegateCommand _rescanWiFiNetworks;
        private DelegateCommand _addWiFiSSIDCommand;
        private DelegateCommand<string> _removeWiFiSSIDCommand;

        /// <summary>
        /// Local copy of the SDK's Wi-Fi list; the page binds to its default view, where the
        /// empty-SSID filter applies.
        /// </summary>
        private ConcurrentSmartCollection<WifiInformation> _availableWiFis = new();

        public NetworkSecurityViewModel(
            ISDKInternal sdk,
            IDialogService dialogs,
            AppSettingsManager settingsManager,
            NarratorService narratorService,
            ITelemetryService telemetryService)
        {
            Guard.Requires.NotNull(sdk, nameof(sdk));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
            Guard.Requires.NotNull(narratorService, nameof(narratorService));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));

            SDK = sdk;
            SettingsManager = settingsManager;
            _narratorService = narratorService;
            _telemetryService = telemetryService;

            #region Stubbed Networking Settings

            // Only fields are assigned here, so loading sends no breadcrumbs and triggers no
            // saves, unlike going through the setters.
            _autoConnectOnUntrusted = SettingsManager.Settings.Network.AutoConnectOnUntrusted;
            _connectOnCyviNorStartup = SettingsManager.Settings.Network.ConnectOnCyviNorStartup;
            _trustEthernetNetworks = SettingsManager.Settings.Network.TrustEthernetNetworks;
            _trustCellularNetworks = SettingsManager.Settings.Network.TrustCellularNetworks;
            _isThreatProtectionEnabled = SettingsManager.Settings.Network.ThreatProtection;

            // The SDK starts from the stored trust choices, which so far only the fields above
            // hold.
            SDK.Networking.TrustEthernetNetworks = _trustEthernetNetworks;
            SDK.Networking.TrustCellularNetworks = _trustCellularNetworks;

            // The description reads the SDK's trust level on each get, so a trust change only
            // needs a notification.
            SDK.Networking.TrustLevelChanged += (object? s, TrustLevel e) =>
            {
                RaisePropertyChanged(nameof(ConnectionTrustLevelDescription));
            };

            SettingsManager.Settings.Network.PropertyChanged += (object? s, PropertyChangedEventArgs e) =>
            {
                // Changes to the stored setting made elsewhere are copied into the bound toggle;
                // when the setter itself wrote the value, its equality check stops the echo.
                if (e.PropertyName == nameof(AutoConnectOnUntrusted))
                {
                    AutoConnectOnUntrusted = SettingsManager.Settings.Network.AutoConnectOnUntrusted;
                }
            };

            SettingsManager.Settings.PropertyChanged += (object? s, PropertyChangedEventArgs e) =>
            {
                string propertyName = e.PropertyName;

                // The description is built from localized strings, so a culture change must
                // re-format it.
                if (propertyName == nameof(SettingsManager.Settings.Culture))
                {
                    RaisePropertyChanged(nameof(ConnectionTrustLevelDescription));
                }
            };

            if (SettingsManager?.Settings.Network.TrustedWiFiSSIDs is not null)
            {
                // ToList takes a snapshot of the stored SSIDs before the SDK collection is filled.
                foreach (string ssid in SettingsManager.Settings.Network.TrustedWiFiSSIDs.ToList())
                {
                    SDK.Networking.TrustedWiFiSSIDs.Add(ssid);
                }
            }

            #endregion

            // Filled once here, then rebuilt in full on every SDK change by
            // AvailableWiFis_CollectionChanged.
            _availableWiFis.Repopulate(SDK.Networking.AvailableWiFis);
            SDK.Networking.AvailableWiFis.CollectionChanged += AvailableWiFis_CollectionChanged;
            // Hides items that are not WifiInformation or have a null or empty SSID;
            // GetDefaultView returns the same view for the collection each time, so this filter
            // stays in force.
            AvailableWiFis.Filter = o => !string.IsNullOrEmpty((o as WifiInformation)?.SSID);

            // Reopens rescanning once the interval elapses; this handler runs on a timer thread,
            // not the UI thread.
            _allowRescanWiFiNetworksTimer.Elapsed += (s, e) => _allowRescanWiFiNetworks = true;
        }

        /// <summary>
        /// Runs only when Dispose was not called, since Dispose suppresses finalization; it still
        /// disposes the timer.
        /// </summary>
        ~NetworkSecurityViewModel()
        {
            Dispose(false);
        }

        public AppSettingsManager SettingsManager { get; }

        public bool ConnectOnCyviNorStartup
        {
            get => _connectOnCyviNorStartup;
            set
            {
                // With no equality check in this setter, assigning the same value still records a
                // breadcrumb and saves.
                _telemetryService.AddBreadcrumbs($"Auto-connect at app launch value set to {value.ToString()}",
                    TelemetryLevel.Info);
                SetProperty(ref _connectOnCyviNorStartup, value);
                SettingsManager.Settings.Network.ConnectOnCyviNorStartup = value;
                SettingsManager.Save(false);
            }
        }

        public bool AutoConnectOnUntrusted
        {
            get => _autoConnectOnUntrusted;
            set
            {
                // This check keeps the settings PropertyChanged handler's write-back of an equal
                // value from recording another breadcrumb and saving again.
                if (_autoConnectOnUntrusted != value)
                {
                    _telemetryService.AddBreadcrumbs($"Auto-connect on untrusted network value set to {value.ToString()}",
                        TelemetryLevel.Info);
                    SetProperty(ref _autoConnectOnUntrusted, value);
                    SettingsManager.Settings.Network.AutoConnectOnUntrusted = value;
                    SettingsManager.Save(false);
                }
            }
        }

        public bool TrustEthernetNetworks
        {
            get => _trustEthernetNetworks;
            set
            {
                _telemetryService.AddBreadcrumbs($"Trust Ethernet networks value set to {value.ToString()}",
                    TelemetryLevel.Info);
                // The SDK is updated before SetProperty notifies, so handlers of this property
                // already see the SDK in its new state.
                SDK.Networking.TrustEthernetNetworks = value;
                SetProperty(ref _trustEthernetNetworks, value);
                SettingsManager.Settings.Network.TrustEthernetNetworks = value;
                SettingsManager.Save(false);
            }
        }

        public bool TrustCellularNetworks
        {
            get => _trustCellularNetworks;
            set
            {
                _telemetryService.AddBreadcrumbs($"Trust cellular networks value set to {value.ToString()}",
                    TelemetryLevel.Info);
                SDK.Networking.TrustCellularNetworks = value;
                SetProperty(ref _trustCellularNetworks, value);
                SettingsManager.Settings.Network.TrustCellularNetworks = value;
                SettingsManager.Save(false);
            }
        }

        public bool IsThreatProtectionEnabled
        {
            get => _isThreatProtectionEnabled;
            set
            {
                _telemetryService.AddBreadcrumbs($"Threat protection enabled value set to {value.ToString()}",
                    TelemetryLevel.Info);
                SDK.IsThreatProtectionEnabled = value;
                SetProperty(ref _isThreatProtectionEnabled, value);
                SettingsManager.Settings.Network.ThreatProtection = value;
                SettingsManager.Save(false);
            }
        }

        /// <summary>
        /// Any level other than Trusted is shown with the untrusted text.
        /// </summary>
        public string ConnectionTrustLevelDescription =>
            string.Format(
                MELVINIX.Assets.Strings.CurrentTrustLevel,
                SDK.Networking.TrustLevel == TrustLevel.Trusted ? MELVINIX.Assets.Strings.TrustedNetwork : MELVINIX.Assets.Strings.UntrustedNetwork);

        public ISDKInternal SDK { get; set; }

        public string? SelectedWiFiSSID
        {
            get => _selectedWiFiSSID;
            set
            {
                // RemoveWiFiSSIDCommand's can-execute reads this value through CanRemoveSSID, so
                // it is re-queried on every set.
                SetProperty(ref _selectedWiFiSSID, value);
                RaisePropertyChanged(nameof(SelectedWiFiSSID));
                RemoveWiFiSSIDCommand.RaiseCanExecuteChanged();
            }
        }

        public string? WiFiToTrust
        {
            get => _wifiToTrust;
            set
            {
                SetProperty(ref _wifiToTrust, value);
                RaisePropertyChanged(nameof(_wifiToTrust));
            }
        }

        public bool CanRemoveSSID => !string.IsNullOrEmpty(SelectedWiFiSSID);

        public ICollectionView AvailableWiFis => CollectionViewSource.GetDefaultView(_availableWiFis);

        /// <summary>
        /// Created on first access and cached. Example: a rescan at 0 s runs; a request at 4 s
        /// returns silently; once the timer fires at 10 s the next request runs again.
        /// </summary>
        public DelegateCommand RescanWiFiNetworks => _rescanWiFiNetworks ??= new DelegateCommand(() =>
        {
            if (!_allowRescanWiFiNetworks)
            {
                return;
            }

            _allowRescanWiFiNetworks = false;
            _allowRescanWiFiNetworksTimer.Start();
            SDK.Networking.RescanWiFiNetworks();
        });

        public DelegateCommand AddWiFiSSIDCommand => _addWiFiSSIDCommand ??= new DelegateCommand(() =>
        {
            // The comparison is exact and case-sensitive, so an SSID that differs only in letter
            // case counts as new.
            if (string.IsNullOrEmpty(WiFiToTrust) || SDK.Networking.TrustedWiFiSSIDs.Any(s => s == WiFiToTrust))
            {
                return;
            }

            SDK.Networking.TrustedWiFiSSIDs.Add(WiFiToTrust);
            // Settings are handed the SDK's own collection and then saved, so the stored list
            // matches what the SDK holds.
            SettingsManager.Settings.Network.TrustedWiFiSSIDs = SDK.Networking.TrustedWiFiSSIDs;
            SettingsManager.Save(false);
        }, () => true);

        /// <summary>
        /// Can-execute ignores its parameter and depends only on the selected SSID.
        /// </summary>
        public DelegateCommand<string> RemoveWiFiSSIDCommand => _removeWiFiSSIDCommand ??= new DelegateCommand<string>(ssid =>
        {
            // An SSID not in the list does nothing: no save and no narrator message.
            if (SDK.Networking.TrustedWiFiSSIDs.Any(s => s == ssid))
            {
                SDK.Networking.TrustedWiFiSSIDs.Remove(ssid);
                SettingsManager.Settings.Network.TrustedWiFiSSIDs = SDK.Networking.TrustedWiFiSSIDs;
                SettingsManager.Save(false);
                string narratorText = string.Format(MELVINIX.Assets.Strings.DeleteTrustedWiFi, ssid);
                _narratorService.RaiseStatusTextUpdateForNarrator(narratorText);
            }
        }, ssid => CanRemoveSSID);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here, so the timer is disposed only once.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            _allowRescanWiFiNetworksTimer.Dispose();

            if (disposing)
            {
                // Intentionally Blank
            }
        }

        private void AvailableWiFis_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // The whole list is rebuilt instead of applying the change's delta; any exception
                // from the rebuild is swallowed here and does not reach the SDK's event raiser.
                _availableWiFis.Repopulate(SDK.Networking.AvailableWiFis);
            }
            catch
            {
                // Intentionally blank - swallow it
            }
        }
    }
}
