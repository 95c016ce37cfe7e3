// Stand-in for XAML Map Control's MapProjection: the Web Mercator projection, with map coordinates normalised to
// 0..1 across the world (x eastwards from 180°W, y southwards from 85.05°N).
using System.Windows;

namespace MapControl
{
    public class MapProjection
    {
        // The scale of the projection at the location relative to its scale at the equator, in x and in y.
        public Vector GetRelativeScale(Location location)
        {
            double scale = 1d / Math.Cos(location.Latitude * Math.PI / 180d);
            return new Vector(scale, scale);
        }

        internal Point LocationToMap(Location location)
        {
            double latitude = location.Latitude * Math.PI / 180d;
            double x = (location.Longitude + 180d) / 360d;
            double y = (1d - Math.Log(Math.Tan(latitude) + 1d / Math.Cos(latitude)) / Math.PI) / 2d;
            return new Point(x, y);
        }

        internal Location MapToLocation(Point point)
        {
            double latitude = Math.Atan(Math.Sinh(Math.PI * (1d - 2d * point.Y)));
            return new Location(latitude * 180d / Math.PI, point.X * 360d - 180d);
        }
    }
}
