/*
 * A two-hop VPN route: traffic enters through EntryLocation and leaves through ExitLocation. Its
 * Id joins both location Ids with a comma, and GetDestination parses such an Id back against a
 * list of locations, which turns a stored Id back into a destination. Equals and the comparison
 * operators all compare this combined Id. The country and city members report the exit location.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Helpers;
using CyviNor.Services;
using CyviNor.Utils;
using Prism.Commands;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using UILib.Utils;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace CyviNor.Model
{
    public class DoubleHopDestination : DestinationBase
    {
        /// <summary>
        /// A double-hop Id must split into exactly two non-empty parts, entry first and then exit.
        /// </summary>
        const int IdMaxCount = 2;
        
        public ILocationComponent EntryLocation { get => Get(nameof(EntryLocation), (ILocationComponent)null); set => Set(value); }
        public ILocationComponent ExitLocation { get => Get(nameof(ExitLocation), (ILocationComponent)null); set => Set(value); }
        
        public string Location => FormatLocation(ExitLocation);
        /// <summary>
        /// The first format slot gets an empty string, and Trim drops the whitespace this leaves at
        /// the ends.
        /// </summary>
        public string ViaLocation => string.Format(Strings.DoubleHopDestinationFormat, string.Empty, FormatLocation(EntryLocation)).Trim();
        public string ShortLocation => FormatLocation(ExitLocation, true);
        public string ShortViaLocation => string.Format(Strings.DoubleHopDestinationFormat, string.Empty, FormatLocation(EntryLocation, true)).Trim();
        public override string Description => Location + " " + ViaLocation;
        public override VpnRoutingMode Type => VpnRoutingMode.DoubleHop;

        /// <summary>
        /// Entry id a and exit id b give "a,b"; a null side leaves its part empty, as in ",b".
        /// </summary>
        public override string Id => $"{EntryLocation?.Id},{ExitLocation?.Id}";

        public override string CountryName => ExitLocation?.CountryName;

        public override string CityName => ExitLocation?.CityName;

        public override string CountryCode => ExitLocation?.CountryCode;

        public override string CityCode => ExitLocation?.CityCode;



        public static bool operator ==(DoubleHopDestination leftLocation, ILocationComponent rightLocation)
        {
            // Compares Ids with any location component, so this destination equals a component
            // whose Id is the same combined string; a null left side never compares equal.
            return leftLocation is not null ? leftLocation.Id.Equals(rightLocation?.Id) : false;
        }
        public static bool operator !=(DoubleHopDestination leftLocation, ILocationComponent rightLocation)
        {
            return leftLocation is not null ? !leftLocation.Id.Equals(rightLocation?.Id) : false;
        }

        public static bool operator ==(ILocationComponent rightLocation, DoubleHopDestination leftLocation)
        {
            return leftLocation is not null ? leftLocation.Id.Equals(rightLocation?.Id) : false;
        }
        public static bool operator !=(ILocationComponent rightLocation, DoubleHopDestination leftLocation)
        {
            return leftLocation is not null ? !leftLocation.Id.Equals(rightLocation?.Id) : true;
        }
        /// <summary>
        /// Checks only the shape: " a , b " and "a,,b" pass because parts are trimmed and empty
        /// ones dropped, while "a", "a,b,c" and null fail.
        /// </summary>
        public static bool IsValid(string id)
        {
            var ids = id?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (ids?.Length != IdMaxCount)
                return false;

            return true;
        }

        public static DoubleHopDestination GetDestination(string id, IEnumerable<ILocationComponent> locations)
        {
            DoubleHopDestination destination = null;
            // One case-insensitive pass fills the entry from the first part and the exit from the
            // second, stopping once both are found. Returns null if the Id is malformed or either
            // location is missing. Because of the else, one location never fills both ends.
            var ids = id?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (ids?.Length != IdMaxCount)
                return destination;

            ILocationComponent entryLocation = null;
            ILocationComponent exitLocation = null;
            foreach (var location in locations)
            {
                if (entryLocation == null && String.Equals(location.Id, ids[0], StringComparison.OrdinalIgnoreCase))
                {
                    entryLocation = location;
                } 
                else if (exitLocation == null && String.Equals(location.Id, ids[1], StringComparison.OrdinalIgnoreCase))
                {
                    exitLocation = location;
                }
                if (entryLocation != null && exitLocation != null)
                {
                    destination = new DoubleHopDestination
                    {
                        EntryLocation = entryLocation,
                        ExitLocation = exitLocation
                    };
                    break;
                }
            }
            return destination;
        }
        public static DoubleHopDestination Create(ILocationComponent entryLocation, ILocationComponent exitLocation)
        {
            // Returns null rather than a half-filled route when either side is missing.
            if (entryLocation == null || exitLocation == null)
                return null;
            return new DoubleHopDestination { EntryLocation = entryLocation, ExitLocation = exitLocation };
        }

        public override void InvalidateProperties()
        {
            base.InvalidateProperties();
            // The via texts depend on EntryLocation, so they are raised in addition to the base
            // notification.
            RaisePropertyChanged(nameof(ViaLocation));
            RaisePropertyChanged(nameof(ShortViaLocation));
        }

        public override bool Equals(object obj)
        {
            var dest = obj as DoubleHopDestination;
            // Two destinations are equal when their combined Ids match, whatever location objects
            // they hold.
            return dest is not null && Id == dest.Id;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool IsValid()
        {
            // Valid only when both ends carry a non-empty city code.
            return !String.IsNullOrEmpty(EntryLocation?.CityCode) &&
                   !String.IsNullOrEmpty(ExitLocation?.CityCode);
        }

        public override string ToString()
        {
            // Invalid routes print as an empty string; otherwise the confirmation format receives
            // the exit text first and the entry text second.
            if (!this.IsValid()) return string.Empty;

            var entry = LocationToStringFormatter.Format(EntryLocation);
            var exit = LocationToStringFormatter.Format(ExitLocation);
            return string.Format(MELVINIX.Assets.Strings.DoubleHopConfirmationFormat, exit, entry);
        }
    }
}
