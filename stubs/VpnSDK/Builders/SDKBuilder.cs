// Stand-in for the maker's VpnSDK: SDKBuilder<T> and the tunnel settings AppBase hands it; Create() returns the stand-in.
using Microsoft.Extensions.Logging;
using VpnSDK.DTO;

namespace VpnSDK
{
    /// <summary>
    /// OpenVPN settings: the options of the configuration file and the TAP adapter's name.
    /// </summary>
    public class OpenVpnConfiguration
    {
        public Dictionary<string, string[]> ConfigurationFileOptions { get; set; }

        public string TapDeviceFriendlyName { get; set; }
    }

    /// <summary>
    /// WireGuard settings: where tunnel configurations go, the tunnel's name and the peer API.
    /// </summary>
    public class WireguardConfiguration
    {
        public string ConfigDirectory { get; set; }

        public string ConnectionName { get; set; }

        public string PeerApiUrl { get; set; }

        public bool DisconnectOnPqcFailure { get; set; }
    }

    public class SDKBuilder<T>
        where T : class
    {
        private readonly SDKConfiguration _configuration = new SDKConfiguration();

        public SDKBuilder<T> SetApiKey(string apiKey)
        {
            _configuration.ApiKey = apiKey;
            return this;
        }

        public SDKBuilder<T> SetApiBaseUrl(params string[] apiBaseUrls)
        {
            _configuration.ApiBaseUrls = apiBaseUrls ?? Array.Empty<string>();
            return this;
        }

        public SDKBuilder<T> SetApplicationName(string applicationName)
        {
            _configuration.ApplicationName = applicationName;
            return this;
        }

        public SDKBuilder<T> SetAutomaticRefreshTokenHandling(bool enabled)
        {
            _configuration.AutomaticRefreshTokenHandling = enabled;
            return this;
        }

        public SDKBuilder<T> SetLoggerProviders(IEnumerable<ILoggerProvider> loggerProviders)
        {
            _configuration.LoggerProviders = loggerProviders?.Where(provider => provider != null).ToList() ?? new List<ILoggerProvider>();
            return this;
        }

        public SDKBuilder<T> SetOpenVpnConfiguration(OpenVpnConfiguration configuration)
        {
            _configuration.OpenVpnConfiguration = configuration;
            return this;
        }

        public SDKBuilder<T> SetWireguardConfiguration(WireguardConfiguration configuration)
        {
            _configuration.WireguardConfiguration = configuration;
            return this;
        }

        public SDKBuilder<T> SetServerListCache(TimeSpan expiration)
        {
            _configuration.ServerListCacheExpiration = expiration;
            return this;
        }

        public SDKBuilder<T> SetServerListCacheDirectory(string directory)
        {
            _configuration.ServerListCacheDirectory = directory;
            return this;
        }

        /// <summary>
        /// Builds the SDK. The events are raised on the synchronization context current here (the UI thread in the program).
        /// </summary>
        public T Create()
        {
            if (!typeof(T).IsAssignableFrom(typeof(StandInSdk)))
            {
                throw new NotSupportedException($"The SDK does not provide {typeof(T).Name}.");
            }

            _configuration.SynchronizationContext = SynchronizationContext.Current;
            return (T)(object)new StandInSdk(_configuration);
        }
    }
}
