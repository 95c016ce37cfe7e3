// Stand-in for the maker's VpnSDK: the server list, read from the data file beside the SDK instead of the VPN API.
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using VpnSDK.Common.Enums;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using VpnSDK.Internal.Dtos;
using VpnSDK.Networks;
using VpnSDK.Private.API.DTO;

namespace VpnSDK
{
    /// <summary>
    /// One reading of the server list: the location tree, the dedicated-IP servers and the device's own location.
    /// </summary>
    internal sealed class ServerList
    {
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        };

        private readonly ServerListFile _file;
        private readonly SynchronizationContext _synchronizationContext;

        private ServerList(ServerListFile file, SynchronizationContext synchronizationContext)
        {
            _file = file;
            _synchronizationContext = synchronizationContext;
            Network = BuildNetwork(file.Network?.Id ?? "network", file.Network?.Name ?? string.Empty, file.Countries.Select(country => (country, country.Cities.Select(city => (city, (IReadOnlyList<ServerFile>)city.Servers)))));
        }

        public NetworkProxy Network { get; }

        public NetworkGeolocation ClientLocation => _file.ClientLocation == null ? null : new NetworkGeolocation
        {
            IPAddress = IPAddress.TryParse(_file.ClientLocation.IpAddress, out IPAddress address) ? address : null,
            City = _file.ClientLocation.City,
            Country = _file.ClientLocation.Country,
            Latitude = _file.ClientLocation.Latitude,
            Longitude = _file.ClientLocation.Longitude
        };

        public static ServerList Load(string path, SynchronizationContext synchronizationContext)
        {
            ServerListFile file;
            try
            {
                using FileStream stream = File.OpenRead(path);
                file = JsonSerializer.Deserialize<ServerListFile>(stream, _jsonOptions);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                throw new ServerListException($"The server list {path} could not be read: {e.Message}", e);
            }

            if (file?.Countries == null || file.Countries.Count == 0)
            {
                throw new ServerListException($"The server list {path} holds no country.");
            }

            try
            {
                return new ServerList(file, synchronizationContext);
            }
            catch (ArgumentException e)
            {
                throw new ServerListException($"The server list {path} holds an unknown value: {e.Message}", e);
            }
        }

        /// <summary>
        /// The dedicated-IP servers among the given ids, in a tree of their own (network, countries, cities, servers).
        /// </summary>
        public NetworkProxy BuildDedicatedIpNetwork(IReadOnlyCollection<string> serverIds)
        {
            List<ServerFile> servers = (_file.DedicatedIpServers ?? new List<ServerFile>())
                .Where(server => serverIds.Contains(server.Id, StringComparer.OrdinalIgnoreCase))
                .ToList();

            var countries = _file.Countries
                .Select(country => (country, country.Cities
                    .Select(city => (city, (IReadOnlyList<ServerFile>)servers.Where(server => string.Equals(server.City, city.Code, StringComparison.OrdinalIgnoreCase)).ToList()))
                    .Where(pair => pair.Item2.Count > 0)
                    .ToList()))
                .Where(pair => pair.Item2.Count > 0)
                .Select(pair => (pair.country, pair.Item2.AsEnumerable()));

            return BuildNetwork((_file.Network?.Id ?? "network") + "-dedicated-ip", _file.Network?.Name ?? string.Empty, countries);
        }

        private NetworkProxy BuildNetwork(string id, string name, IEnumerable<(CountryFile Country, IEnumerable<(CityFile City, IReadOnlyList<ServerFile> Servers)> Cities)> countries)
        {
            var network = new NetworkProxy(id, name);
            var countryProxies = new List<ILocationComponent>();
            foreach ((CountryFile countryFile, IEnumerable<(CityFile City, IReadOnlyList<ServerFile> Servers)> cityFiles) in countries)
            {
                var countryNode = new Location(countryFile.Code, countryFile.Name, countryFile.Latitude, countryFile.Longitude)
                {
                    ContinentCode = countryFile.ContinentCode,
                    ContinentName = countryFile.ContinentName
                };
                var country = new CountryProxy(network, countryNode);

                var cityProxies = new List<ILocationComponent>();
                foreach ((CityFile cityFile, IReadOnlyList<ServerFile> serverFiles) in cityFiles)
                {
                    var cityNode = new Location(cityFile.Code, cityFile.Name, cityFile.Latitude, cityFile.Longitude)
                    {
                        Parent = countryNode,
                        ParentId = countryNode.Id
                    };
                    cityNode.AddChildren(serverFiles.Select(serverFile => ToServer(serverFile, cityNode.Id)));
                    cityProxies.Add(new CityProxy(country, cityNode, _synchronizationContext));
                }

                country.SetChildren(cityProxies);
                countryProxies.Add(country);
            }

            network.SetChildren(countryProxies);
            return network;
        }

        private static Server ToServer(ServerFile file, string cityId)
        {
            return new Server
            {
                Id = file.Id,
                Hostname = file.Hostname,
                IpAddress = file.IpAddress,
                DedicatedIpAddress = file.DedicatedIpAddress,
                ParentId = cityId,
                Load = file.Load,
                InMaintenance = file.InMaintenance,
                IsVirtual = file.IsVirtual,
                Features = (file.Features ?? new List<string>()).Aggregate(ServerFeature.None, (features, feature) => features | Enum.Parse<ServerFeature>(feature, true)),
                Protocols = (file.Protocols ?? new List<string>()).Select(protocol => Enum.Parse<NetworkConnectionType>(protocol, true)).ToList(),
                OpenVpnPorts = file.OpenVpnPorts ?? new List<ushort>(),
                OpenVpnScramblePorts = file.OpenVpnScramblePorts ?? new List<ushort>()
            };
        }

        private sealed class ServerListFile
        {
            public NetworkFile Network { get; set; }

            public ClientLocationFile ClientLocation { get; set; }

            public List<CountryFile> Countries { get; set; }

            public List<ServerFile> DedicatedIpServers { get; set; }
        }

        private sealed class NetworkFile
        {
            public string Id { get; set; }

            public string Name { get; set; }
        }

        private sealed class ClientLocationFile
        {
            public string IpAddress { get; set; }

            public string City { get; set; }

            public string Country { get; set; }

            public double Latitude { get; set; }

            public double Longitude { get; set; }
        }

        private sealed class CountryFile
        {
            public string Code { get; set; }

            public string Name { get; set; }

            public string ContinentCode { get; set; }

            public string ContinentName { get; set; }

            public double Latitude { get; set; }

            public double Longitude { get; set; }

            public List<CityFile> Cities { get; set; } = new List<CityFile>();
        }

        private sealed class CityFile
        {
            public string Code { get; set; }

            public string Name { get; set; }

            public double Latitude { get; set; }

            public double Longitude { get; set; }

            public List<ServerFile> Servers { get; set; } = new List<ServerFile>();
        }

        private sealed class ServerFile
        {
            public string Id { get; set; }

            public string Hostname { get; set; }

            public string IpAddress { get; set; }

            public string DedicatedIpAddress { get; set; }

            public string City { get; set; }

            public ushort? Load { get; set; }

            public bool InMaintenance { get; set; }

            [JsonPropertyName("virtual")]
            public bool IsVirtual { get; set; }

            public List<string> Features { get; set; }

            public List<string> Protocols { get; set; }

            public List<ushort> OpenVpnPorts { get; set; }

            public List<ushort> OpenVpnScramblePorts { get; set; }
        }
    }
}
