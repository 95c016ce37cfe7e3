// Stand-in for the maker's VpnSDK: the split-tunnel entries (applications and domains) the program hands the SDK.
namespace VpnSDK.Common.Settings
{
    /// <summary>
    /// An application whose traffic goes outside the tunnel.
    /// </summary>
    public class SplitTunnelApp
    {
        public SplitTunnelApp(string displayName, string path)
        {
            DisplayName = displayName;
            Path = path;
        }

        public string DisplayName { get; }

        public string Path { get; }
    }

    /// <summary>
    /// A domain whose traffic goes outside the tunnel.
    /// </summary>
    public class SplitTunnelDomain
    {
        public SplitTunnelDomain(string domain, bool includeSubDomains)
        {
            Domain = domain;
            IncludeSubDomains = includeSubDomains;
        }

        public string Domain { get; }

        public bool IncludeSubDomains { get; }
    }
}
