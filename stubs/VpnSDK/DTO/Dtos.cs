// Stand-in for the maker's VpnSDK: the data objects of VpnSDK.DTO that the program reads.
using System.Net;
using Microsoft.Extensions.Logging;
using VpnSDK.Common.Enums;
using VpnSDK.Interfaces;

namespace VpnSDK.DTO
{
    /// <summary>
    /// Where the device appears to be on the internet (its own address, or the server's while connected).
    /// </summary>
    public class NetworkGeolocation
    {
        public IPAddress IPAddress { get; set; }

        public string City { get; set; }

        public string Country { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    /// <summary>
    /// The signed-in user's tokens.
    /// </summary>
    public class Token
    {
        public string AccessToken { get; set; }

        public DateTime ExpiresAt { get; set; }
    }

    /// <summary>
    /// The link checker's judgement of a URL.
    /// </summary>
    public class LinkAnalysisResult
    {
        public string AnalysisId { get; set; }

        public string OriginalUrl { get; set; }

        public LinkRiskLevel Verdict { get; set; }

        public string[] Classification { get; set; }

        public bool HasSensitiveScreenshot { get; set; }

        public byte[] Screenshot { get; set; }
    }

    /// <summary>
    /// Bytes through a network interface since the observation started.
    /// </summary>
    public class DataUsage
    {
        public DataUsage(long received, long sent)
        {
            Received = received;
            Sent = sent;
        }

        public long Received { get; }

        public long Sent { get; }
    }

    public class WifiInformation
    {
        public string SSID { get; set; }
    }

    public class DoubleHopInfo
    {
        public ILocationComponent EntryLocation { get; set; }

        public ILocationComponent ExitLocation { get; set; }
    }

    /// <summary>
    /// The post-quantum key exchange of a connection, present when it was applied.
    /// </summary>
    public class QuantumEncryptionInfo
    {
        public PqcEndpointProbeResult EndpointProbe { get; set; }
    }

    public class PqcEndpointProbeResult
    {
        public string Failure { get; set; }

        public bool? ResolvedInExpectedRange { get; set; }

        public int Attempts { get; set; }

        public long? DnsMs { get; set; }

        public long TotalMs { get; set; }
    }

    /// <summary>
    /// A connection failure raised through ErrorRaised.
    /// </summary>
    public class ConnectionError : ISDKError
    {
        public ConnectionError(Exception systemException)
        {
            SystemException = systemException;
        }

        public Exception SystemException { get; }
    }

    /// <summary>
    /// What the SDK was built with (SDKBuilder).
    /// </summary>
    public class SDKConfiguration
    {
        public string ApiKey { get; set; }

        public string[] ApiBaseUrls { get; set; } = Array.Empty<string>();

        public string ApplicationName { get; set; }

        public bool AutomaticRefreshTokenHandling { get; set; }

        public IReadOnlyList<ILoggerProvider> LoggerProviders { get; set; } = Array.Empty<ILoggerProvider>();

        public OpenVpnConfiguration OpenVpnConfiguration { get; set; }

        public WireguardConfiguration WireguardConfiguration { get; set; }

        public TimeSpan ServerListCacheExpiration { get; set; }

        public string ServerListCacheDirectory { get; set; }

        public SynchronizationContext SynchronizationContext { get; set; }
    }
}
