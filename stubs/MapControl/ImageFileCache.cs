// Stand-in for XAML Map Control's MapControl.Caching.ImageFileCache: a tile cache folder, kept as given.
namespace MapControl.Caching
{
    public class ImageFileCache
    {
        public ImageFileCache(string rootFolder)
        {
            RootFolder = rootFolder;
        }

        public string RootFolder { get; }
    }
}
