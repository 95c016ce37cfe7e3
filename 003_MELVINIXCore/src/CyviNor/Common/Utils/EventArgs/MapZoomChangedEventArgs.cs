using System.Windows;
using CyviNor.Enums;

namespace CyviNor.Common.Utils.EventArgs
{
    /// <summary>
    /// Raised by the map when its zoom level changed: the direction and the zoom level as a percentage of the map's range.
    /// </summary>
    public class MapZoomChangedEventArgs : RoutedEventArgs
    {
        public MapZoomChangedEventArgs(RoutedEvent routedEvent) : base(routedEvent)
        {
        }

        public int ZoomPercentage { get; set; }

        public ZoomAction Action { get; set; }
    }
}
