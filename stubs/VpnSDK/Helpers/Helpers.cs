// Stand-in for the maker's VpnSDK: the small helpers the program calls (server-list search, protocol check,
// application paths, domain names).
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace VpnSDK.Extensions
{
    public static class LocationExtensions
    {
        /// <summary>
        /// Every location of type T below the given one, depth first, in list order.
        /// </summary>
        public static IEnumerable<T> FindAllItemsByType<T>(this ILocationComposite location)
            where T : ILocationComponent
        {
            if (location?.Children == null)
            {
                yield break;
            }

            foreach (ILocationComponent child in location.Children)
            {
                if (child is T item)
                {
                    yield return item;
                }

                if (child is ILocationComposite composite)
                {
                    foreach (T descendant in composite.FindAllItemsByType<T>())
                    {
                        yield return descendant;
                    }
                }
            }
        }
    }

    public static class NetworkConnectionTypeExtensions
    {
        /// <summary>
        /// Whether a saved protocol is one the SDK no longer offers (a value of an older version).
        /// </summary>
        public static bool IsObsolete(this NetworkConnectionType connectionType)
        {
            return !Enum.IsDefined(connectionType);
        }
    }
}

namespace VpnSDK.Common.Helpers
{
    public static class PathHelper
    {
        /// <summary>
        /// The running program's file.
        /// </summary>
        public static string GetApplicationFilePath()
        {
            return Environment.ProcessPath;
        }

        /// <summary>
        /// The folder the program runs from.
        /// </summary>
        public static string GetApplicationDirectory()
        {
            return AppContext.BaseDirectory;
        }
    }
}

namespace VpnSDK.Common.Utilities
{
    public static class DomainUtility
    {
        /// <summary>
        /// The domain name of a host as split tunnelling keeps it: lower case, without a trailing dot or a leading "www.".
        /// </summary>
        public static string ExtractDomainName(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return string.Empty;
            }

            string domain = host.Trim().TrimEnd('.').ToLowerInvariant();
            return domain.StartsWith("www.", StringComparison.Ordinal) && domain.Length > 4 ? domain.Substring(4) : domain;
        }
    }
}
