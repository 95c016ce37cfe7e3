/*
 * Stores network and leak-protection preferences as bindable properties whose setters go through
 * SetProperty, so bound views see each change. Field initializers act as defaults: a key missing
 * from the settings file leaves the initial value in place during deserialization.
 */
using System.Collections.ObjectModel;
using VpnSDK;
using VpnSDK.Enums;

namespace CyviNor.Settings
{
    public class NetworkSettingsSection : JsonBase
    {
        private bool _connectOnCyviNorStartup = false;
        public bool ConnectOnCyviNorStartup { get => _connectOnCyviNorStartup; set => SetProperty(ref _connectOnCyviNorStartup, value); }

        private bool _autoReconnect = true;
        public bool AutoReconnect { get => _autoReconnect; set => SetProperty(ref _autoReconnect, value); }

        private KillSwitchType _killSwitch = KillSwitchType.Off;
        public KillSwitchType KillSwitch { get => _killSwitch; set => SetProperty(ref _killSwitch, value); }

        private bool _blockNetworkInterfaces = false;
        public bool BlockNetworkInterfaces { get => _blockNetworkInterfaces; set => SetProperty(ref _blockNetworkInterfaces, value); }

        private bool _dNSLeakProtection = true;
        public bool DNSLeakProtection { get => _dNSLeakProtection; set => SetProperty(ref _dNSLeakProtection, value); }


        private bool _ipv6LeakProtection = true;
        public bool IPv6LeakProtection { get => _ipv6LeakProtection; set => SetProperty(ref _ipv6LeakProtection, value); }



        private bool _autoConnectOnUntrusted = false;
        public bool AutoConnectOnUntrusted { get => _autoConnectOnUntrusted; set => SetProperty(ref _autoConnectOnUntrusted, value); }

        private bool _trustEthernetNetworks = true;
        public bool TrustEthernetNetworks { get => _trustEthernetNetworks; set => SetProperty(ref _trustEthernetNetworks, value); }

        private bool _trustCellularNetworks = true;
        public bool TrustCellularNetworks { get => _trustCellularNetworks; set => SetProperty(ref _trustCellularNetworks, value); }

        /// <summary>
        /// The public setter lets deserialization or callers swap in a whole new collection, and
        /// handlers attached to the old instance's CollectionChanged do not see changes made to the
        /// new one.
        /// </summary>
        public ObservableCollection<string> TrustedWiFiSSIDs { get; set; } = new ObservableCollection<string>();


        /// <summary>
        /// JsonIgnore means this is never saved or loaded, so it starts at 1 on each run unless
        /// code sets it.
        /// </summary>
        private int _reconnectTries = 1;
        [System.Text.Json.Serialization.JsonIgnore]
        public int ReconnectTries { get => _reconnectTries; set => SetProperty(ref _reconnectTries, value); }

        /// <summary>
        /// This bool is separate from the ThreatProtection section object on AppSettings; the two
        /// are not linked here.
        /// </summary>
        private bool _threatProtection = false;
        /// <summary>
        /// Gets or sets the threat protection enabled state.
        /// </summary>
        public bool ThreatProtection { get => _threatProtection; set => SetProperty(ref _threatProtection, value); }
    }
}
