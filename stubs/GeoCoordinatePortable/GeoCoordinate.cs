// Stand-in for GeoCoordinatePortable's GeoCoordinate: a latitude/longitude pair; the parameterless one is unknown (NaN, NaN).
namespace GeoCoordinatePortable
{
    public class GeoCoordinate
    {
        public GeoCoordinate()
            : this(double.NaN, double.NaN)
        {
        }

        public GeoCoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }
}
