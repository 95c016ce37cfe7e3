using MapControl;
using Prism.Mvvm;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace CyviNor.Controls
{
    /// <summary>
    /// A pin on the map for a country or a city: where it stands, its label and the state of a connection to it.
    /// </summary>
    public class MapAnnotationPushPin : BindableBase
    {
        private ConnectionStatus _connectionStatus = ConnectionStatus.Disconnected;

        public MapAnnotationPushPin(ILocationComponent locationComponent, Location coordinates, string description, string title)
        {
            LocationComponent = locationComponent;
            Coordinates = coordinates;
            Description = description;
            Title = title;
        }

        public ILocationComponent LocationComponent { get; }

        public Location Coordinates { get; }

        public string Description { get; }

        public string Title { get; }

        public ConnectionStatus ConnectionStatus
        {
            get => _connectionStatus;
            set => SetProperty(ref _connectionStatus, value);
        }

        public void SetConnectionStatus(ConnectionStatus connectionStatus)
        {
            ConnectionStatus = connectionStatus;
        }
    }
}
