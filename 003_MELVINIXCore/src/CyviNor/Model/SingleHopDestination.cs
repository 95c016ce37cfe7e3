/*
 * Wraps one ILocationComponent as a single-hop routing destination and forwards its id, country
 * and city fields to that location. The description text depends on the location's concrete type,
 * unless IsOptimalLocation is set, in which case the location is always formatted. GetDestination
 * looks up a location by id or country code. Create wraps bare locations but returns null and
 * existing destinations unchanged. Equality compares location ids and, when both sides are
 * composites, the sets of their child ids.
 */
using MELVINIX.Common;
using MELVINIX.Common.Bindings;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using CyviNor.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System;

namespace CyviNor.Model
{
    /// <summary>
    /// A view model representing an Single Hop Destination(a location and an optional protocol).
    /// </summary>
    public class SingleHopDestination : DestinationBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SingleHopDestination" /> class.
        /// </summary>
        public SingleHopDestination(ILocationComponent location)
        {
            Location = location;
        }

        /// <summary>
        /// Gets or sets the location.
        /// </summary>
        public ILocationComponent Location
        {
            get => Get<ILocationComponent>();
            set => Set(value);
        }
        /// <inheritdoc/>
        public override VpnRoutingMode Type => VpnRoutingMode.SingleHop;
        /// <inheritdoc />
        public override string Id => Location?.Id;
        /// <inheritdoc />
        public override string CountryName => Location?.CountryName;
        /// <inheritdoc />
        public override string CityName => Location?.CityName;
        /// <inheritdoc />
        public override string CountryCode => Location?.CountryCode;
        /// <inheritdoc />
        public override string CityCode => Location?.CityCode;
        /// <inheritdoc />
        public override bool IsVirtualLocation => Location?.IsVirtualLocation ?? false;
        /// <inheritdoc />
        public bool IsOptimalLocation 
        { 
            // Reads false until a value has been set.
            get => Get<bool>(defaultValue: false); 
            set 
            { 
                // Description and ShortDescription are computed from this flag and have no stored
                // value, so they need these explicit notices or bound text goes stale.
                Set(value);
                RaisePropertyChanged(nameof(Description));
                RaisePropertyChanged(nameof(ShortDescription));
            }
        }

        /// <inheritdoc />
        public override string Description => GetDescription(false);
        /// <inheritdoc />
        public string ShortDescription => GetDescription(true);

        /// <inheritdoc />
        public static bool operator ==(SingleHopDestination leftLocation, ILocationComponent rightLocation) => leftLocation?.Location?.Id.Equals(rightLocation?.Id) == true;
        /// <inheritdoc />
        public static bool operator !=(SingleHopDestination leftLocation, ILocationComponent rightLocation) => leftLocation?.Location?.Id.Equals(rightLocation?.Id) == false;
        /// <inheritdoc />
        public static bool operator ==(ILocationComponent rightLocation, SingleHopDestination leftLocation) => leftLocation?.Location?.Id.Equals(rightLocation?.Id) == true;
        /// <inheritdoc />
        public static bool operator !=(ILocationComponent rightLocation, SingleHopDestination leftLocation) => leftLocation?.Location?.Id.Equals(rightLocation?.Id) != true;

        /// <summary>
        /// Gets the destination.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="locations">The locations.</param>
        /// <returns></returns>
        public static SingleHopDestination GetDestination(string id, IEnumerable<ILocationComponent> locations)
        {
            // A null id returns null without reading locations; any other id needs a non-null
            // locations sequence.
            if (id == null) { return null; }

            // The match is case-insensitive on Id or CountryCode, and the first hit in enumeration
            // order wins; for example, id "us" takes the first location whose CountryCode is "US",
            // even if a later one has Id "us".
            var loc = locations.FirstOrDefault(loc => string.Equals(loc.Id, id, StringComparison.OrdinalIgnoreCase) || string.Equals(loc.CountryCode, id, StringComparison.OrdinalIgnoreCase));

            // An unmatched id yields null rather than throwing.
            if (loc == null) { return null; }

            return new SingleHopDestination(loc);
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            // Ids are compared with string inequality, so the comparison is ordinal and
            // case-sensitive; two destinations with null locations pass this check.
            if (obj is not SingleHopDestination other || Location?.Id != other.Location?.Id)
            {
                return false;
            }

            // Children are compared only when both locations are composites; a composite and a
            // non-composite with the same id fall through to true.
            if (Location is ILocationComposite thisComposite && other.Location is ILocationComposite otherComposite)
            {
                // Null children count as an empty set.
                IEnumerable<string> thisIds = thisComposite.Children?.Select(c => c.Id) ?? Enumerable.Empty<string>();
                IEnumerable<string> otherIds = otherComposite.Children?.Select(c => c.Id) ?? Enumerable.Empty<string>();

                // SetEquals ignores order and duplicates, so child ids [a, b, b] and [b, a] are
                // equal.
                return new HashSet<string>(thisIds).SetEquals(otherIds);
            }

            return true;
        }

        /// <inheritdoc/>
        public override int GetHashCode() => base.GetHashCode();

        /// <inheritdoc/>
        public override string ToString() => Location == null ? string.Empty : Location.CityName + ", " + Location.CountryName;

        /// <inheritdoc/>
        public override bool IsValid() => !string.IsNullOrEmpty(Location?.CityCode);

        /// <inheritdoc/>
        public override void InvalidateProperties()
        {
            // ShortDescription exists only on this type, so the base invalidation cannot raise it.
            base.InvalidateProperties();
            RaisePropertyChanged(nameof(ShortDescription));
        }

        /// <summary>
        /// A location that is already a DestinationBase is returned as is, so it is not wrapped
        /// twice.
        /// </summary>
        internal static ILocationComponent Create(ILocationComponent location)
        {
            if (location == null)
                return location;
            if (location is DestinationBase)
                return location;

            return new SingleHopDestination(location);
        }

        private string GetDescription(bool isShort)
        {
            // This flag overrides the type switch; for example, a country marked optimal is
            // formatted instead of showing only its country name.
            if (IsOptimalLocation)
            {
                return FormatLocation(Location, isShort);
            }

            // The first matching arm wins. A server without a dedicated IP address, or any other
            // type, falls back to Id.
            return Location switch
            {
                IBestAvailableLocationComponent => MELVINIX.Assets.Strings.FastestAvailable,
                ICountry country => country.CountryName,
                ICity city => FormatLocation(city, isShort),
                IServer server when !string.IsNullOrEmpty(server.DedicatedIpAddress) => FormatLocation(server, isShort),
                _ => Id
            };
        }
    }
}
