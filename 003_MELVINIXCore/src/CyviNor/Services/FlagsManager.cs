using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using CyviNor.Common.Utils;
using MELVINIX.Assets;
using Microsoft.Extensions.Logging;
using UILib.Utils;

#nullable enable

namespace CyviNor.Services
{
    /// <summary>
    /// Manages the download, caching, and retrieval of country flag images
    /// used throughout CyviNor.
    ///
    /// This class is responsible for:
    /// - Downloading flags from the flags API.
    /// - Caching downloaded flags on disk.
    /// - Preloading cached flags into memory.
    /// - Returning flag images as WPF <see cref="ImageSource"/> objects.
    ///
    /// Cached flags are stored in the application's cache folder, one file per country code;
    /// the file name is used as the in-memory cache key.
    ///
    /// Supported sizes are explicitly declared in <see cref="_supportedSizes"/>. Requests for
    /// unsupported combinations fall back to the default size.
    /// </summary>
    public class FlagsManager
    {
        private const string FlagsCacheDirectory = "Flags";

        /// <summary>
        /// Resource key for the default flag image returned when flag lookup,
        /// download, or resource access fails.
        /// </summary>
        private const string UnknownCountryFlag = "CountryFlag_UNKNOWN";

        /// <summary>
        /// Resource key for the virtual "Fastest Available" location flag.
        /// This represents the fastest available server location option and is
        /// returned when no country code is provided.
        /// </summary>
        private const string FastestAvailableCountryFlag = "CountryFlag_FASTESTAVAILABLE";

        /// <summary>
        /// Default flag width returned by <see cref="GetFlagAsync(string)"/>
        /// when a caller does not request an explicit size.
        /// </summary>
        private const int DefaultFlagWidth = 50;

        /// <summary>
        /// Default flag height returned by <see cref="GetFlagAsync(string)"/>
        /// when a caller does not request an explicit size.
        /// </summary>
        private const int DefaultFlagHeight = 34;

        /// <summary>
        /// Cached logger used for diagnostic output during flag loading and downloads.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// In-memory cache of loaded flag image sources, keyed by flag/cache key.
        /// </summary>
        private readonly ConcurrentDictionary<string, ImageSource> _flagsCache = new();

        /// <summary>
        /// Root directory used to persist downloaded flag images.
        /// </summary>
        private string? _flagCacheDirectory;

        /// <summary>
        /// URL template used to download flags from the external flags API.
        /// </summary>
        private readonly string _flagBaseUrl = Strings.FlagsDownloadURL;

        /// <summary>
        /// Documented list of sizes that are expected to produce optimal results. Other sizes will fall back to default flag and sizes.
        /// </summary>
        private readonly List<(int width, int height)> _supportedSizes = new()
        {
            (120, 120),
            (320, 220),
            (400, 400),
            (50, 34),
            (60, 60),
            (640, 440),
            (66, 44),
            (800, 800),
            (80, 80),
            (99, 66),
        };

        #region Construction

        public FlagsManager(ILoggerProvider loggerProvider)
        {
            try
            {
                _logger = loggerProvider.CreateLogger(nameof(FlagsManager));
                var flagCacheDirectory = ApplicationHelper.GetFolderPath(AppFolder.Flags);

                if (string.IsNullOrEmpty(flagCacheDirectory))
                {
                    _logger.LogError("Failed to get flag cache directory path.");
                    return;
                }

                // Check if the directory exists, create it if it doesn't
                if (!Directory.Exists(flagCacheDirectory))
                {
                    if (false == CreateDirectory(flagCacheDirectory))
                    {
                        return;
                    }
                }

                _flagCacheDirectory = flagCacheDirectory;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error initializing cache directory path");
                _flagCacheDirectory = null;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Preloads all cached flag images from disk into memory.
        ///
        /// Once loaded, flag images remain in the in-memory cache and are immediately
        /// available to components requesting flags via <see cref="GetFlagAsync(string)"/>.
        /// </summary>
        /// <returns>
        /// A task that completes when all available cached flags have been loaded.
        /// </returns>
        public async Task LoadAsync()
        {
            try
            {
                if (!Directory.Exists(_flagCacheDirectory))
                {
                    _logger.LogWarning($"Cache directory not found: {_flagCacheDirectory}");
                    return;
                }

                string[] cacheFiles = Directory.GetFiles(_flagCacheDirectory);

                if (cacheFiles.Length == 0)
                {
                    _logger.LogWarning($"No files found in cache directory: {_flagCacheDirectory}");
                    return;
                }

                var loadTasks = new List<Task<(string? cacheKey, ImageSource? imageSource)>>();

                foreach (string cacheFilePath in cacheFiles)
                {
                    Task<(string? cacheKey, ImageSource? imageSource)> loadTask = LoadCachedImageAsync(cacheFilePath);
                    loadTasks.Add(loadTask);
                }

                var loadedFlags = await Task.WhenAll(loadTasks);

                // Cache loaded images
                foreach ((string? cacheKey, ImageSource? imageSource) in loadedFlags)
                {
                    if (imageSource != null)
                    {
                        _flagsCache[cacheKey] = imageSource;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading cached images");
            }
        }

        /// <summary>
        /// Retrieves the flag image using the default flag size.
        /// 
        /// This method is a convenience wrapper around
        /// <see cref="GetFlagAsync(string, int, int)"/> and resolves
        /// the flag using the default dimensions of 
        /// <see cref="DefaultFlagWidth"/> x <see cref="DefaultFlagHeight"/>.
        /// </summary>
        /// <param name="countryCode">
        /// The country code identifying the desired flag image.
        /// </param>
        /// <returns>
        /// An <see cref="ImageSource"/> containing the requested flag image.
        /// If the flag cannot be retrieved, the method returns the default "Unknown"
        /// flag image instead.
        /// </returns>
        public async Task<ImageSource?> GetFlagAsync(string countryCode) => await GetFlagAsync(countryCode, DefaultFlagWidth, DefaultFlagHeight);

        #endregion

        #region Private Methods

        /// <summary>
        /// Loads a previously cached image from disk into memory.
        ///
        /// The backing file name is used as the cache key, allowing existing
        /// cached images to be restored during application startup and made
        /// immediately available through the flag manager's in-memory cache.
        /// </summary>
        /// <param name="cacheFilePath">Absolute path to the cached image file.</param>
        /// <returns>
        /// A tuple containing:
        /// <list type="bullet">
        /// <item>
        /// <description><c>cacheKey</c>: The cache key derived from the file name.</description>
        /// </item>
        /// <item>
        /// <description><c>imageSource</c>: The loaded image source, or <c>null</c> if loading failed.</description>
        /// </item>
        /// </list>
        /// </returns>
        private async Task<(string? cacheKey, ImageSource? imageSource)> LoadCachedImageAsync(string cacheFilePath)
        {
            try
            {
                if (!File.Exists(cacheFilePath))
                {
                    _logger.LogWarning($"Cache file not found: {cacheFilePath}");
                    return (null, null);
                }

                var imageSource = await ImageHelper.LoadImageAsync(cacheFilePath);

                if (imageSource != null)
                {
                    string cacheKey = Path.GetFileNameWithoutExtension(cacheFilePath) ?? "";

                    return (cacheKey, imageSource);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error loading cached image from {cacheFilePath}");
            }

            return (null, null);
        }

        /// <summary>
        /// Retrieves a flag image for the specified country using the supplied dimensions.
        /// 
        /// This method:
        /// - Returns the "Fastest Available" flag when no country code is provided.
        /// - Validates the requested size against <see cref="_supportedSizes"/> and falls back to
        ///   <see cref="DefaultFlagWidth"/> x <see cref="DefaultFlagHeight"/> when it is invalid or unsupported.
        /// - Checks the in-memory cache keyed by country code.
        /// - Otherwise downloads the flag, saves it to the disk cache and caches it in memory.
        /// - Returns the predefined "Unknown" flag image when the flag is unavailable or the request fails.
        /// </summary>
        /// <param name="countryCode">
        /// The country code identifying the desired flag image.
        /// </param>
        /// <param name="width">
        /// The requested flag width in pixels.
        /// </param>
        /// <param name="height">
        /// The requested flag height in pixels.
        /// </param>
        /// <returns>
        /// An <see cref="ImageSource"/> containing the requested flag image,
        /// or the default "Unknown" flag image if it cannot be retrieved.
        /// </returns>
        private async Task<ImageSource?> GetFlagAsync(string countryCode, int width, int height)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(countryCode))
                {
                    return Application.Current.Resources[FastestAvailableCountryFlag] as ImageSource;
                }

                if (string.IsNullOrWhiteSpace(_flagCacheDirectory))
                {
                    _logger.LogWarning("Flag cache directory cannot be null or empty.");
                    return GetDefaultFlag();
                }

                if (!Directory.Exists(_flagCacheDirectory))
                {
                    if (false == CreateDirectory(_flagCacheDirectory))
                    {
                        return GetDefaultFlag();
                    }
                }

                // Validate param values
                if (width <= 0 || height <= 0 || !_supportedSizes.Contains((width, height)))
                {
                    _logger.LogWarning($"Invalid width: {width} or height: {height}. Using default values.");
                    width  = DefaultFlagWidth;
                    height = DefaultFlagHeight;
                }

                // Check if files is in cache
                var cacheKey = countryCode;
                if (_flagsCache.TryGetValue(cacheKey, out var cachedFlagImageSource))
                {
                    return cachedFlagImageSource;
                }

                // Flag not found in cache, load and download it
                ImageSource? newFlagImageSource = null;
                var flagUrl                     = string.Format(_flagBaseUrl, width, height, countryCode.ToLower());

                // Use shared flag download helper so download behavior stays consistent with other UI components.
                var cacheFilePath = Path.Combine(_flagCacheDirectory, cacheKey ?? "");
                try
                {
                    newFlagImageSource = await ImageHelper.SaveAndLoadImageAsync(new Uri(flagUrl), cacheFilePath);
                }
                catch (Exception exDownload)
                {
                    _logger.LogError(exDownload, $"Unable to download flag for country {countryCode}");
                }

                // Flag downloaded and loaded successfully, return it and cache it for future requests
                if (newFlagImageSource != null)
                {
                    _flagsCache[cacheKey] = newFlagImageSource;
                    return newFlagImageSource;
                }
                _logger.LogWarning($"Unable to fetch flag for country {countryCode}; returning default flag.");
                return GetDefaultFlag();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Unable to fetch flag for country {countryCode}; returning default flag.");
            }

            return GetDefaultFlag();
        }

        private ImageSource? GetDefaultFlag() => Application.Current.Resources[UnknownCountryFlag] as ImageSource;


        /// <summary>
        /// Creates the flag cache directory if it does not already exist.
        ///
        /// This method is called during construction and flag retrieval when the cache directory cannot be located,
        /// allowing the application to transparently recreate it when a download request runs.
        /// </summary>
        /// <param name="directoryPath">Absolute path of the directory to create.</param>
        /// <returns>
        /// <c>true</c> if the directory exists or was successfully created;
        /// otherwise <c>false</c> if the directory could not be created.
        /// </returns>
        private bool CreateDirectory(string directoryPath)
        {
            try
            {
                Directory.CreateDirectory(directoryPath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating flag cache directory.");
                return false;
            }
        }

        #endregion

    }
}
