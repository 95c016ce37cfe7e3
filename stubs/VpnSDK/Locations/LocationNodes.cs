// Stand-in for the maker's VpnSDK: the server-list records behind the location proxies (as read from the data file).
using VpnSDK.Common.Enums;
using VpnSDK.Enums;
using VpnSDK.Private.API.DTO;

namespace VpnSDK.Internal.Dtos
{
    /// <summary>
    /// A country or a city of the server list; a city holds its servers.
    /// </summary>
    public class Location
    {
        private readonly List<Server> _servers = new List<Server>();

        public Location(string id, string name, double latitude, double longitude)
        {
            Id = id;
            Name = name;
            GeoCoordinate = Tuple.Create(latitude, longitude);
        }

        public string Id { get; }

        public string Name { get; }

        public Tuple<double, double> GeoCoordinate { get; }

        public Location Parent { get; set; }

        public string ParentId { get; set; }

        public string ContinentCode { get; set; }

        public string ContinentName { get; set; }

        public IReadOnlyList<Server> Servers => _servers;

        public void AddChildren(IEnumerable<Server> servers)
        {
            _servers.AddRange(servers.Where(server => server != null));
        }
    }
}

namespace VpnSDK.Private.API.DTO
{
    /// <summary>
    /// A VPN server of the server list.
    /// </summary>
    public class Server
    {
        public string Id { get; set; }

        public string Hostname { get; set; }

        public string IpAddress { get; set; }

        public string DedicatedIpAddress { get; set; }

        public string ParentId { get; set; }

        public ushort? Load { get; set; }

        public bool InMaintenance { get; set; }

        public bool IsVirtual { get; set; }

        public ServerFeature Features { get; set; }

        public List<NetworkConnectionType> Protocols { get; set; } = new List<NetworkConnectionType>();

        public List<ushort> OpenVpnPorts { get; set; } = new List<ushort>();

        public List<ushort> OpenVpnScramblePorts { get; set; } = new List<ushort>();
    }
}
