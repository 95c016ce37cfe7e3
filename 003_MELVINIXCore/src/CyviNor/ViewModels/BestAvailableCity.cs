/*
 * Stands in as a city-level location that carries no real data. It reports the fixed Id
 * "BestAvailableCity" as its name, empty codes, zero load and ping, a default coordinate, and no
 * protocols, ports or children. Its PropertyChanged accessors discard every handler, and none of
 * its values ever change.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using GeoCoordinatePortable;
using VpnSDK.Common.Enums;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace CyviNor.ViewModels
{
    public class BestAvailableCity : ICity, IBestAvailableLocationComponent
    {
        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

        public string Id => "BestAvailableCity";

        public string Name => Id;
        public string NetworkName => Id;

        public string ContinentName => string.Empty;

        public string CountryName => string.Empty;

        public string CityName => string.Empty;

        public string NetworkId => string.Empty;

        public string ContinentCode => string.Empty;

        public string CountryCode => string.Empty;

        public string CityCode => string.Empty;

        public bool InMaintenance => false;

        /// <summary>
        /// Each collection property builds a new empty instance on every read, so items added to a
        /// returned list do not show up on the next read.
        /// </summary>
        public List<NetworkConnectionType> AvailableProtocols => new List<NetworkConnectionType>();

        public GeoCoordinate GeoCoordinate => new GeoCoordinate();

        public ushort? Load => 0;
        public ushort? PingMs => 0;

        public ReadOnlyObservableCollection<ILocationComponent> Children => new ReadOnlyObservableCollection<ILocationComponent>(new ObservableCollection<ILocationComponent>());

        public ILocationComposite Parent => null;
        public List<ushort> OpenVpnScramblePorts => new List<ushort>();

        public List<ushort> OpenVpnPorts => new List<ushort>();

        public bool IsVirtualLocation => false;

        public ServerFeature Features => ServerFeature.None;

        /// <summary>
        /// Both ping methods return an already completed task holding 0, with no network call.
        /// </summary>
        public Task<ushort?> Ping() { return Task.FromResult<ushort?>(0); }
        public Task<ushort?> PingAll() { return Task.FromResult<ushort?>(0); }
    }
}
