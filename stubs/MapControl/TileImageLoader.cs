// Stand-in for XAML Map Control's TileImageLoader: keeps the tile cache that is set; no tile is downloaded.
using MapControl.Caching;

namespace MapControl
{
    public class TileImageLoader
    {
        public static ImageFileCache Cache { get; set; }
    }
}
