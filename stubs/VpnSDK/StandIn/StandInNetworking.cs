// Stand-in for the maker's VpnSDK: the network monitor. It reaches no network device: the device counts as on a wired
// network, trusted while wired networks are trusted, and no Wi-Fi network is ever found.
using System.Collections.ObjectModel;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace VpnSDK
{
    internal sealed class StandInNetworking : INetworking
    {
        private readonly Action<Action> _raise;
        private bool _trustEthernetNetworks = true;
        private bool _trustCellularNetworks = true;
        private TrustLevel _trustLevel = TrustLevel.Trusted;

        public StandInNetworking(Action<Action> raise)
        {
            _raise = raise;
        }

        public event EventHandler<TrustLevel> TrustLevelChanged;

        public TrustLevel TrustLevel => _trustLevel;

        public bool TrustEthernetNetworks
        {
            get => _trustEthernetNetworks;
            set
            {
                _trustEthernetNetworks = value;
                UpdateTrustLevel();
            }
        }

        public bool TrustCellularNetworks
        {
            get => _trustCellularNetworks;
            set => _trustCellularNetworks = value;
        }

        public ObservableCollection<string> TrustedWiFiSSIDs { get; } = new ObservableCollection<string>();

        public ObservableCollection<WifiInformation> AvailableWiFis { get; } = new ObservableCollection<WifiInformation>();

        public void RescanWiFiNetworks()
        {
            AvailableWiFis.Clear();
            UpdateTrustLevel();
        }

        private void UpdateTrustLevel()
        {
            TrustLevel trustLevel = _trustEthernetNetworks ? TrustLevel.Trusted : TrustLevel.Untrusted;
            if (trustLevel == _trustLevel)
            {
                return;
            }

            _trustLevel = trustLevel;
            _raise(() => TrustLevelChanged?.Invoke(this, trustLevel));
        }
    }
}
