/*
 * Stores the VPN connection preferences and last-connection details: chosen and last-connected
 * locations, protocol, port and routing modes. It also keeps favourite and suggested location
 * lists and a double-hop entry and exit pair. Most scalar values pass through the inherited
 * SetProperty. The routing modes, the collections and DoubleHop are plain auto-properties.
 */
using CyviNor.Common.Utils;
using CyviNor.Utils;
using VpnSDK.Enums;

namespace CyviNor.Settings
{
    public class VpnSettings : JsonBase
    {
        private bool _isOptimalLocation;
        private bool _isDedicatedIp;
        /// <summary>
        /// Location strings start empty rather than null, so they can be compared or tested without
        /// a null check.
        /// </summary>
        private string _selectedCountry = string.Empty;
        private string _selectedCity = string.Empty;
        private string _selectedServer = string.Empty;
        private string _lastConnectedCountry = string.Empty;
        private string _lastConnectedCity = string.Empty;
        private string _lastConnectedServer = string.Empty;
        /// <summary>
        /// Fresh settings default to WireGuard with DCO on, and to UDP on port 443 for OpenVPN.
        /// </summary>
        private NetworkConnectionType _connectionProtocol = NetworkConnectionType.WireGuard;
        private bool _scramble;
        private bool _dco = true;
        private NetworkProtocolType _openVpnProtocol = NetworkProtocolType.UDP;
        private ushort _port = 443;

        public bool IsOptimalLocation { get => _isOptimalLocation; set => SetProperty(ref _isOptimalLocation, value); }
        public bool IsDedicatedIp { get => _isDedicatedIp; set => SetProperty(ref _isDedicatedIp, value); }
        public string SelectedCountry { get => _selectedCountry; set => SetProperty(ref _selectedCountry, value); }
        public string SelectedCity { get => _selectedCity; set => SetProperty(ref _selectedCity, value); }
        public string SelectedServer { get => _selectedServer; set => SetProperty(ref _selectedServer, value); }
        public string LastConnectedCountry { get => _lastConnectedCountry; set => SetProperty(ref _lastConnectedCountry, value); }
        public string LastConnectedCity { get => _lastConnectedCity; set => SetProperty(ref _lastConnectedCity, value); }
        public string LastConnectedServer { get => _lastConnectedServer; set => SetProperty(ref _lastConnectedServer, value); }
        public NetworkConnectionType ConnectionProtocol { get => _connectionProtocol; set => SetProperty(ref _connectionProtocol, value); }
        public bool Scramble { get => _scramble; set => SetProperty(ref _scramble, value); }
        public bool DCO { get => _dco; set => SetProperty(ref _dco, value); }
        public NetworkProtocolType OpenVpnProtocol { get => _openVpnProtocol; set => SetProperty(ref _openVpnProtocol, value); }
        public ushort Port { get => _port; set => SetProperty(ref _port, value); }

        /// <summary>
        /// The user's last manually selected routing mode.
        /// </summary>
        public VpnRoutingMode SelectedRoutingMode { get; set; }

        /// <summary>
        /// The routing mode of the last connection attempt.
        /// </summary>
        public VpnRoutingMode LastConnectedRoutingMode { get; set; }

        /// <summary>
        /// Both collections are created at construction, so a new instance never exposes a null
        /// list, though the public setters still allow them to be replaced.
        /// </summary>
        public ConcurrentObservableCollection<string> FavoriteLocations { get; set; } = new ConcurrentObservableCollection<string>();

        public ConcurrentObservableCollection<string> SuggestedLocations { get; set; } = new ConcurrentObservableCollection<string>();

        public DoubleHopSetting DoubleHop { get; set; } = new DoubleHopSetting();

        public class DoubleHopSetting
        {
            public string Entry { get; set; }
            public string Exit { get; set; }

            /// <summary>
            /// Returns "Entry,Exit" only when both parts are non-empty; for example, Entry "de" and
            /// Exit "us" give "de,us". If either part is missing, it falls back to object.ToString,
            /// which returns the type name instead of a partial pair.
            /// </summary>
            public override string ToString()
            {
                if (!string.IsNullOrEmpty(Entry) && !string.IsNullOrEmpty(Exit))
                    return $"{Entry},{Exit}";
                else
                    return base.ToString();
            }
        }
    }
}
