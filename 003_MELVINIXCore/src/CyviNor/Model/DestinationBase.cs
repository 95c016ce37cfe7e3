/*
 * Shared base for VPN routing destinations, which lets a destination be passed wherever a location
 * component is expected. Subclasses supply the routing mode, Id, Description and validity. The
 * country and city members throw NotSupportedException unless overridden, and every explicitly
 * implemented location member always throws. FormatLocation builds the short text shown for a
 * location.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using System.Collections.Generic;
using System;

namespace CyviNor.Model
{
    public abstract class DestinationBase : BindableProperty, ILocationComponent
    {
        public abstract VpnRoutingMode Type { get; }
        public abstract string Id { get; }
        public abstract string Description { get; }

        #region Public methods
        public abstract bool IsValid();
        #endregion
        #region Properties
        /// <summary>
        /// These throw by default for destinations without a single location; DoubleHopDestination
        /// overrides all four.
        /// </summary>
        public virtual string CountryName => throw new NotSupportedException();
        public virtual string CityName => throw new NotSupportedException();
        public virtual string CountryCode => throw new NotSupportedException();
        public virtual string CityCode => throw new NotSupportedException();
        #endregion

        #region Explicit interface implementation
        /// <summary>
        /// A destination cannot answer these members, so any call made through the interface
        /// throws.
        /// </summary>
        ILocationComposite ILocationComponent.Parent => throw new NotSupportedException();

        string ILocationComponent.Name => throw new NotSupportedException();

        string ILocationComponent.NetworkName => throw new NotSupportedException();

        string ILocationComponent.ContinentName => throw new NotSupportedException();

        string ILocationComponent.NetworkId => throw new NotSupportedException();

        string ILocationComponent.ContinentCode => throw new NotSupportedException();

        bool ILocationComponent.InMaintenance => throw new NotSupportedException();

        List<NetworkConnectionType> ILocationComponent.AvailableProtocols => throw new NotSupportedException();

        List<ushort> ILocationComponent.OpenVpnScramblePorts => throw new NotSupportedException();

        List<ushort> ILocationComponent.OpenVpnPorts => throw new NotSupportedException();
        #endregion

        public virtual bool IsVirtualLocation => false;
        public virtual void InvalidateProperties()
        {
            // Only Description is raised here; subclasses add the properties they derive.
            RaisePropertyChanged("Description");
        }

        protected static string FormatLocation(ILocationComponent location, bool useCountryCode = false)
        {
            // Gives "City, Country", with the virtual-location suffix removed from the city, or
            // the country code when asked; a null or empty city gives the fastest-available text.
            // City Lyon and country France give "Lyon, France", or "Lyon, FR" with the code.
            var countryName = useCountryCode ? location.CountryCode : location.CountryName;
            var cityName = location.CityName?.Replace(Strings.VirtualLocationSuffix, string.Empty);
            return string.IsNullOrEmpty(cityName) ? Strings.FastestAvailable : cityName + ", " + countryName;
        }
    }
}
