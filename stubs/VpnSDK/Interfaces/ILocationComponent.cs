// Stand-in for the maker's VpnSDK: the server-list tree the program walks (network, countries, cities, servers).
using System.Collections.ObjectModel;
using System.ComponentModel;
using GeoCoordinatePortable;
using VpnSDK.Common.Enums;
using VpnSDK.Enums;

namespace VpnSDK.Interfaces
{
    public interface ILocationComponent : INotifyPropertyChanged
    {
        string Id { get; }

        string Name { get; }

        string NetworkName { get; }

        string NetworkId { get; }

        string ContinentName { get; }

        string ContinentCode { get; }

        string CountryName { get; }

        string CountryCode { get; }

        string CityName { get; }

        string CityCode { get; }

        bool InMaintenance { get; }

        bool IsVirtualLocation { get; }

        List<NetworkConnectionType> AvailableProtocols { get; }

        List<ushort> OpenVpnPorts { get; }

        List<ushort> OpenVpnScramblePorts { get; }

        ILocationComposite Parent { get; }
    }

    public interface ILocationComposite : ILocationComponent
    {
        ReadOnlyObservableCollection<ILocationComponent> Children { get; }
    }

    public interface ICountry : ILocationComposite
    {
        GeoCoordinate GeoCoordinate { get; }
    }

    public interface ICity : ILocationComposite
    {
        GeoCoordinate GeoCoordinate { get; }

        ushort? Load { get; }

        ushort? PingMs { get; }

        ServerFeature Features { get; }
    }

    public interface IServer : ILocationComponent
    {
        string Hostname { get; }

        string DedicatedIpAddress { get; }

        ServerFeature Features { get; }

        Task<ushort?> Ping();
    }

    /// <summary>
    /// Marks the "fastest available" pseudo-locations: connecting to one lets the service choose.
    /// </summary>
    public interface IBestAvailableLocationComponent : ILocationComponent
    {
    }
}
