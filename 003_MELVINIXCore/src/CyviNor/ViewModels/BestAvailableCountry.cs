/*
 * Stands in as a country-level location with the fixed Id "BestAvailable", empty codes, no
 * protocols, ports or children, and a null GeoCoordinate. StaticId exposes the same string without
 * needing an instance. ToSingleHopDestination wraps this placeholder in a SingleHopDestination.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using GeoCoordinatePortable;
using CyviNor.Model;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace CyviNor.ViewModels
{
    public class BestAvailableCountry : ICountry, IBestAvailableLocationComponent
    {
        // we need this unimplemented for this to work
        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

        /// <summary>
        /// This returns the same literal as Id, so comparing a location's Id against either one
        /// gives the same result.
        /// </summary>
        public static string StaticId => "BestAvailable";
        public string Id => "BestAvailable";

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

        public List<NetworkConnectionType> AvailableProtocols => new List<NetworkConnectionType>();

        public ReadOnlyObservableCollection<ILocationComponent> Children => new ReadOnlyObservableCollection<ILocationComponent>(new ObservableCollection<ILocationComponent>());

        public ILocationComposite Parent => null;
        public List<ushort> OpenVpnScramblePorts => new List<ushort>();

        public List<ushort> OpenVpnPorts => new List<ushort>();

        /// <summary>
        /// This is null here, whereas BestAvailableCity returns a default GeoCoordinate, so
        /// anything reading coordinates from this object has to handle null.
        /// </summary>
        public GeoCoordinate GeoCoordinate => null;

        public bool IsVirtualLocation => false;

        internal ILocationComponent ToSingleHopDestination()
        {
            return new SingleHopDestination(this);
        }
    }
}
