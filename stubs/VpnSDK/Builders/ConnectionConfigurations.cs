// Stand-in for the maker's VpnSDK: the connection configurations (WireGuard, OpenVPN, IKEv2) and their builders.
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace VpnSDK
{
    /// <summary>
    /// What every tunnel configuration holds: the protocol and the double-hop pair.
    /// </summary>
    public abstract class ConnectionConfiguration : IConnectionConfiguration
    {
        public abstract NetworkConnectionType ConnectionType { get; }

        public bool IsDoubleHop { get; set; }

        public ILocationComponent DoubleHopEntry { get; set; }

        public ILocationComponent DoubleHopExit { get; set; }
    }

    public class WireGuardConnectionConfiguration : ConnectionConfiguration
    {
        public override NetworkConnectionType ConnectionType => NetworkConnectionType.WireGuard;

        public bool BlockUntunneledTraffic { get; set; }

        public bool UsePqc { get; set; }
    }

    public class OpenVpnConnectionConfiguration : ConnectionConfiguration
    {
        public override NetworkConnectionType ConnectionType => NetworkConnectionType.OpenVpn;

        public OpenVpnMode Mode { get; set; } = OpenVpnMode.Standard;

        /// <summary>
        /// The port asked for in standard mode; scramble and DCO let the service pick.
        /// </summary>
        public ushort? Port { get; set; }

        public NetworkProtocolType NetworkProtocol { get; set; }
    }

    public enum OpenVpnMode
    {
        Standard,
        Scramble,
        Dco
    }

    /// <summary>
    /// The Windows built-in (RAS) tunnel, IKEv2.
    /// </summary>
    public class RasConnectionConfiguration : ConnectionConfiguration
    {
        private readonly NetworkConnectionType _connectionType;

        public RasConnectionConfiguration(NetworkConnectionType connectionType)
        {
            _connectionType = connectionType;
        }

        public override NetworkConnectionType ConnectionType => _connectionType;
    }

    public class WireGuardConnectionConfigurationBuilder
    {
        private readonly WireGuardConnectionConfiguration _configuration = new WireGuardConnectionConfiguration();

        public WireGuardConnectionConfigurationBuilder SetBlockUntunneledTraffic(bool block)
        {
            _configuration.BlockUntunneledTraffic = block;
            return this;
        }

        public WireGuardConnectionConfigurationBuilder SetDoubleHopSettings(bool isDoubleHop, ILocationComponent entry, ILocationComponent exit)
        {
            _configuration.IsDoubleHop = isDoubleHop;
            _configuration.DoubleHopEntry = entry;
            _configuration.DoubleHopExit = exit;
            return this;
        }

        public WireGuardConnectionConfigurationBuilder EnablePqc(bool enable)
        {
            _configuration.UsePqc = enable;
            return this;
        }

        public IConnectionConfiguration Build()
        {
            return _configuration;
        }
    }

    public class OpenVpnConnectionConfigurationBuilder
    {
        private readonly OpenVpnConnectionConfiguration _configuration = new OpenVpnConnectionConfiguration();

        public OpenVpnConnectionConfigurationBuilder UseStandard(ushort port)
        {
            _configuration.Mode = OpenVpnMode.Standard;
            _configuration.Port = port;
            return this;
        }

        public OpenVpnConnectionConfigurationBuilder UseScramble()
        {
            _configuration.Mode = OpenVpnMode.Scramble;
            _configuration.Port = null;
            return this;
        }

        public OpenVpnConnectionConfigurationBuilder UseDco()
        {
            _configuration.Mode = OpenVpnMode.Dco;
            _configuration.Port = null;
            return this;
        }

        public OpenVpnConnectionConfigurationBuilder SetDoubleHopSettings(bool isDoubleHop, ILocationComponent entry, ILocationComponent exit)
        {
            _configuration.IsDoubleHop = isDoubleHop;
            _configuration.DoubleHopEntry = entry;
            _configuration.DoubleHopExit = exit;
            return this;
        }

        public OpenVpnConnectionConfigurationBuilder SetNetworkProtocol(NetworkProtocolType protocol)
        {
            _configuration.NetworkProtocol = protocol;
            return this;
        }

        public IConnectionConfiguration Build()
        {
            return _configuration;
        }
    }

    public class RasConnectionConfigurationBuilder
    {
        private NetworkConnectionType _connectionType;

        public RasConnectionConfigurationBuilder SetConnectionType(NetworkConnectionType connectionType)
        {
            _connectionType = connectionType;
            return this;
        }

        public IConnectionConfiguration Build()
        {
            return new RasConnectionConfiguration(_connectionType);
        }
    }
}
