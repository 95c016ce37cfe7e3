/*
 * Wraps a city composite and keeps only the servers whose features include a filter. The
 * constructor wraps the matching servers, takes their underlying nodes and copies the city's node
 * into a new Location holding only those nodes. It then replaces City with a CityProxy built on
 * that copy and the given synchronization context. Every location property reads through the
 * rebuilt City. PingAll pings each kept server, and CanPingServer reports whether ten seconds have
 * passed since LastPingTime.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using MELVINIX.Core.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VpnSDK.Common.Enums;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using VpnSDK.Internal.Dtos;
using VpnSDK.Networks;
using VpnSDK.Private.API.DTO;

namespace CyviNor.Model
{
    public class VpnLocation : BindableProperty, ILocationComposite
    {
        private const int PingIntervalSeconds = 10;

        public VpnLocation(ILocationComposite city, ServerFeature serverFeatureFilter, System.Threading.SynchronizationContext synchronizationContext) 
        {
            // City is assigned the raw input first because GetChildren reads City.Children, and it
            // must run before City is replaced.
            City = city ?? throw new ArgumentNullException(nameof(city));

            IsFavorite = false;
            Servers = GetChildren(serverFeatureFilter);
            // Only servers backed by a ServerProxy carry a node into the rebuilt city; other
            // servers are dropped from it.
            Server[] servers = Servers.Select(s => s.Server).OfType<ServerProxy>().Select(proxy => proxy.Node).ToArray();
            // An input that is not a CityProxy throws InvalidCastException here.
            var cityProxyNode = ((CityProxy)city).Node;
            // A missing GeoCoordinate becomes 0, 0.
            var hack = new Location(cityProxyNode.Id, cityProxyNode.Name, cityProxyNode.GeoCoordinate?.Item1 ?? 0, cityProxyNode.GeoCoordinate?.Item2 ?? 0)
            {
                Parent = cityProxyNode.Parent,
                ParentId = cityProxyNode.ParentId
            };
            hack.AddChildren(servers);
            City = new CityProxy(city.Parent, hack, synchronizationContext);
        }

        public ILocationComposite City { get; }
        public bool IsFavorite { get => Get<bool>(); set => Set(value); }

        /// <summary>
        /// A null LastPingTime allows a ping. Otherwise the check is strict: after a ping at
        /// 10:00:00, this stays false until the clock passes 10:00:10.
        /// </summary>
        public bool CanPingServer => !LastPingTime.HasValue || LastPingTime.Value.AddSeconds(PingIntervalSeconds) < System.DateTime.Now;

        public bool IsVirtualLocation => City.IsVirtualLocation;
        /// <summary>
        /// Gets or sets the last ping request time.
        /// </summary>
        public DateTime? LastPingTime
        {
            get;
            set;
        }
        public ILocationComposite Parent => City.Parent;
        public string Id => City.Id;
        public string Name => City.Name;
        public string NetworkName => City.NetworkName;
        public string ContinentName => City.ContinentName;
        public string CountryName => City.CountryName;
        /// <summary>
        /// Strips the virtual-location suffix that the underlying city name may carry.
        /// </summary>
        public string CityName => City.CityName.Replace(Strings.VirtualLocationSuffix, string.Empty);
        public string NetworkId => City.NetworkId;

        public string ContinentCode => City.ContinentCode;
        public string CountryCode => City.CountryCode;
        public string CityCode => City.CityCode;
        public bool InMaintenance => City.InMaintenance;
        public List<NetworkConnectionType> AvailableProtocols => City.AvailableProtocols;
        public List<ushort> OpenVpnScramblePorts => City.OpenVpnScramblePorts;
        public List<ushort> OpenVpnPorts => City.OpenVpnPorts;

        /// <summary>
        /// Load and PingMs are null when City is not an ICity.
        /// </summary>
        public ushort? Load => City is ICity city ? city.Load : (ushort?)null;
        public ushort? PingMs => City is ICity city ? city.PingMs : (ushort?)null;
        public ReadOnlyObservableCollection<ILocationComponent> Children => City.Children;
        /// <summary>
        /// Gets or sets the servers.
        /// </summary>
        public IReadOnlyList<VpnServer> Servers { get; set; }

        /// <summary>
        /// Pings all.
        /// </summary>
        public void PingAll()
        {
            foreach (var s in Servers)
            {
                // Entries whose Server is not an IServer are skipped.
                if (s.Server is IServer server)
                    server.Ping();
            }
		}

        private IReadOnlyList<VpnServer> GetChildren(ServerFeature serverFeatureFilter)
        {
            // HasFlag requires every bit of the filter to be set, so a filter with no bits set
            // keeps every server.
            return City.Children.OfType<IServer>().Where(server => server.Features.HasFlag(serverFeatureFilter)).Select(server => new VpnServer(server)).ToList();
        }
    }
}
