using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MELVINIX.Core.Modules.SecurityTools;

/// <summary>
/// Turns the screenshot bytes of a link analysis into an image the result page shows.
/// </summary>
public static class ScreenshotExtensions
{
    public static ImageSource ToImageSource(this byte[] imageData)
    {
        if (imageData is null || imageData.Length == 0)
        {
            return null;
        }

        using MemoryStream stream = new MemoryStream(imageData);
        BitmapImage image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
