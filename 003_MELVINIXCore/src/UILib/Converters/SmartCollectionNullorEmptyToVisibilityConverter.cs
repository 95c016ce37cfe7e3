/*
 * Binds ConfigurableNullOrEmptyListConverter to a location-component collection and Visibility.
 * All of its behaviour comes from the base class.
 */
using System.Windows;
using VpnSDK.Interfaces;

namespace UILib.Converters
{
    public class SmartCollectionNullorEmptyToVisibilityConverter
        : ConfigurableNullOrEmptyListConverter<Utils.ConcurrentSmartCollection<ILocationComponent>, Visibility>
    { }
}
