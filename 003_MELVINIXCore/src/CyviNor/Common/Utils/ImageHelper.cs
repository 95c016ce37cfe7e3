using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyviNor.Common.Utils
{
    /// <summary>
    /// Images kept in a local cache file: loaded from the file, or downloaded into it first.
    /// </summary>
    public static class ImageHelper
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Loads a frozen image from a file.
        /// </summary>
        public static async Task<ImageSource> LoadImageAsync(string path)
        {
            byte[] bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Downloads the image into the file and loads it; throws when the download or the image fails.
        /// </summary>
        public static async Task<ImageSource> SaveAndLoadImageAsync(Uri uri, string path)
        {
            byte[] bytes = await _httpClient.GetByteArrayAsync(uri).ConfigureAwait(false);
            await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
            return await LoadImageAsync(path).ConfigureAwait(false);
        }

        /// <summary>
        /// As <see cref="SaveAndLoadImageAsync"/>, with null when the download or the image fails.
        /// </summary>
        public static async Task<ImageSource> SaveAndLoadImageWithErrorHandlingAsync(Uri uri, string path)
        {
            try
            {
                return await SaveAndLoadImageAsync(uri, path).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
