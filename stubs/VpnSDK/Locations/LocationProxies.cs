// Stand-in for the maker's VpnSDK: the location tree handed to the program (network, countries, cities, servers),
// built over the server-list records. A tree is a snapshot: RefreshServerInfo builds a new one.
using System.Collections.ObjectModel;
using System.ComponentModel;
using GeoCoordinatePortable;
using VpnSDK.Common.Enums;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using VpnSDK.Internal.Dtos;
using VpnSDK.Private.API.DTO;

namespace VpnSDK.Networks
{
    /// <summary>
    /// What the proxies share: the parent, and the protocols and ports gathered from the servers below.
    /// </summary>
    public abstract class LocationProxy : ILocationComponent
    {
        private static readonly ReadOnlyObservableCollection<ILocationComponent> _noChildren =
            new ReadOnlyObservableCollection<ILocationComponent>(new ObservableCollection<ILocationComponent>());

        protected LocationProxy(ILocationComposite parent)
        {
            Parent = parent;
        }

        // A snapshot: its values do not change, so it never raises PropertyChanged.
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { }
            remove { }
        }

        public abstract string Id { get; }

        public abstract string Name { get; }

        public virtual string NetworkName => Parent?.NetworkName;

        public virtual string NetworkId => Parent?.NetworkId;

        public virtual string ContinentName => Parent?.ContinentName;

        public virtual string ContinentCode => Parent?.ContinentCode;

        public virtual string CountryName => Parent?.CountryName;

        public virtual string CountryCode => Parent?.CountryCode;

        public virtual string CityName => Parent?.CityName;

        public virtual string CityCode => Parent?.CityCode;

        public virtual bool InMaintenance => Servers.Any() && Servers.All(server => server.InMaintenance);

        public virtual bool IsVirtualLocation => Servers.Any() && Servers.All(server => server.IsVirtual);

        public virtual List<NetworkConnectionType> AvailableProtocols =>
            Servers.Where(server => !server.InMaintenance).SelectMany(server => server.Protocols).Distinct().ToList();

        public virtual List<ushort> OpenVpnPorts => Servers.SelectMany(server => server.OpenVpnPorts).Distinct().OrderBy(port => port).ToList();

        public virtual List<ushort> OpenVpnScramblePorts => Servers.SelectMany(server => server.OpenVpnScramblePorts).Distinct().OrderBy(port => port).ToList();

        public ILocationComposite Parent { get; }

        public virtual ReadOnlyObservableCollection<ILocationComponent> Children => _noChildren;

        /// <summary>
        /// The server records at and below this location.
        /// </summary>
        internal abstract IEnumerable<Server> Servers { get; }

        public override string ToString() => Id;

        protected static ReadOnlyObservableCollection<ILocationComponent> ToChildren(IEnumerable<ILocationComponent> children)
        {
            return new ReadOnlyObservableCollection<ILocationComponent>(new ObservableCollection<ILocationComponent>(children));
        }
    }

    /// <summary>
    /// The root of a server list: its children are the countries.
    /// </summary>
    public class NetworkProxy : LocationProxy, ILocationComposite
    {
        private readonly string _id;
        private readonly string _name;
        private ReadOnlyObservableCollection<ILocationComponent> _children;

        public NetworkProxy(string id, string name)
            : base(null)
        {
            _id = id;
            _name = name;
        }

        public override string Id => _id;

        public override string Name => _name;

        public override string NetworkName => _name;

        public override string NetworkId => _id;

        public override string ContinentName => string.Empty;

        public override string ContinentCode => string.Empty;

        public override string CountryName => string.Empty;

        public override string CountryCode => string.Empty;

        public override string CityName => string.Empty;

        public override string CityCode => string.Empty;

        public override ReadOnlyObservableCollection<ILocationComponent> Children => _children ?? ToChildren(Enumerable.Empty<ILocationComponent>());

        internal override IEnumerable<Server> Servers => Children.OfType<LocationProxy>().SelectMany(child => child.Servers);

        internal void SetChildren(IEnumerable<ILocationComponent> children)
        {
            _children = ToChildren(children);
        }
    }

    public class CountryProxy : LocationProxy, ICountry
    {
        private ReadOnlyObservableCollection<ILocationComponent> _children;

        public CountryProxy(ILocationComposite parent, Location node)
            : base(parent)
        {
            Node = node ?? throw new ArgumentNullException(nameof(node));
            GeoCoordinate = new GeoCoordinate(node.GeoCoordinate?.Item1 ?? double.NaN, node.GeoCoordinate?.Item2 ?? double.NaN);
        }

        public Location Node { get; }

        public override string Id => Node.Id;

        public override string Name => Node.Name;

        public override string ContinentName => Node.ContinentName ?? string.Empty;

        public override string ContinentCode => Node.ContinentCode ?? string.Empty;

        public override string CountryName => Node.Name;

        public override string CountryCode => Node.Id;

        public override string CityName => string.Empty;

        public override string CityCode => string.Empty;

        public GeoCoordinate GeoCoordinate { get; }

        public override ReadOnlyObservableCollection<ILocationComponent> Children => _children ?? ToChildren(Enumerable.Empty<ILocationComponent>());

        internal override IEnumerable<Server> Servers => Children.OfType<LocationProxy>().SelectMany(child => child.Servers);

        internal void SetChildren(IEnumerable<ILocationComponent> children)
        {
            _children = ToChildren(children);
        }
    }

    /// <summary>
    /// A city: its children are its servers. Country and network values come from the parent.
    /// </summary>
    public class CityProxy : LocationProxy, ICity
    {
        public CityProxy(ILocationComposite parent, Location node, SynchronizationContext synchronizationContext)
            : base(parent)
        {
            Node = node ?? throw new ArgumentNullException(nameof(node));
            SynchronizationContext = synchronizationContext;
            GeoCoordinate = new GeoCoordinate(node.GeoCoordinate?.Item1 ?? double.NaN, node.GeoCoordinate?.Item2 ?? double.NaN);
            Children = ToChildren(node.Servers.Select(server => new ServerProxy(this, server)));
        }

        public Location Node { get; }

        /// <summary>
        /// The context the SDK raises its events on (the program's UI thread).
        /// </summary>
        public SynchronizationContext SynchronizationContext { get; }

        public override string Id => Node.Id;

        public override string Name => Node.Name;

        public override string CityName => Node.Name;

        public override string CityCode => Node.Id;

        public GeoCoordinate GeoCoordinate { get; }

        /// <summary>
        /// The mean load of the servers in service, in percent.
        /// </summary>
        public ushort? Load
        {
            get
            {
                List<ushort> loads = Servers.Where(server => !server.InMaintenance && server.Load.HasValue).Select(server => server.Load.Value).ToList();
                return loads.Count == 0 ? null : (ushort)Math.Round(loads.Average(load => (double)load));
            }
        }

        /// <summary>
        /// No round trip is measured: the stand-in reaches no server.
        /// </summary>
        public ushort? PingMs => null;

        public ServerFeature Features => Servers.Aggregate(ServerFeature.None, (features, server) => features | server.Features);

        public override ReadOnlyObservableCollection<ILocationComponent> Children { get; }

        internal override IEnumerable<Server> Servers => Node.Servers;
    }

    public class ServerProxy : LocationProxy, IServer
    {
        public ServerProxy(ILocationComposite parent, Server node)
            : base(parent)
        {
            Node = node ?? throw new ArgumentNullException(nameof(node));
        }

        public Server Node { get; }

        public override string Id => Node.Id;

        public override string Name => Node.Id;

        public string Hostname => Node.Hostname;

        public string DedicatedIpAddress => Node.DedicatedIpAddress;

        public ServerFeature Features => Node.Features;

        internal override IEnumerable<Server> Servers => new[] { Node };

        /// <summary>
        /// No round trip is measured: the stand-in reaches no server.
        /// </summary>
        public Task<ushort?> Ping()
        {
            return Task.FromResult<ushort?>(null);
        }
    }
}
