using System.Text.RegularExpressions;
using System.Net;
using System.Linq;
using System.Windows;
using System.IO;
using System.Collections.Generic;

namespace CyviNor.Utils
{
    public static class DomainUtility
    {
        public static bool IsValidDomain(string input, int timeOutMilliSec, out string extractedDomain)
        {
            extractedDomain = string.Empty;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            // Try to parse the input as a URI
            if (Uri.TryCreate(input, UriKind.Absolute, out var uri))
            {
                // Ensure the scheme is HTTP or HTTPS
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                {
                    return false;
                }
                extractedDomain = uri.Host;
            }
            else
            {
                // If it's not a URI, treat it as just a domain name
                extractedDomain = input;
            }

            // Use the existing helper methods to validate the extracted domain
            var domainName = extractedDomain;
            if (DoesDomainNameMatchesRegex(domainName))
            {
                var result = Task.Run(async () => await IsDomainExistAsync(domainName, timeOutMilliSec)).Result;
                return result != null;// We simply want to know if IPHostEntry is resolved or not for the domain and we don't care other info.
            }

            return false;
        }


        public static bool DoesDomainNameMatchesRegex(string domainName)
        {
            if (string.IsNullOrWhiteSpace(domainName))
            {
                return false;
            }
            var regex = @"^(([a-zA-Z]{1})|([0-9]{1})|([a-zA-Z]{1}[a-zA-Z]{1})|([a-zA-Z]{1}[0-9]{1})|([0-9]{1}[a-zA-Z]{1})|([a-zA-Z0-9][\.a-zA-Z0-9-_]{1,61}[a-zA-Z0-9]))\.([a-zA-Z]{2,13}|[a-zA-Z0-9-]{2,30}\.[a-zA-Z]{2,3})$";
            var domainRegex = new Regex(regex);
            return domainRegex.IsMatch(domainName);
        }

        public static async Task<IPHostEntry?> IsDomainExistAsync(string hostNameOrAddress, int timeoutMilliseconds)
        {
            IPHostEntry? result = null;
            try
            {
                var getHostEntryTask = Dns.GetHostEntryAsync(hostNameOrAddress);
                if (await Task.WhenAny(getHostEntryTask, Task.Delay(timeoutMilliseconds)) == getHostEntryTask)
                    result = getHostEntryTask?.Result;
            }
            catch
            {
            }
            return result;
        }

        public static bool IsValidUrl(string urlString)
        {
            if (string.IsNullOrWhiteSpace(urlString) || urlString.Contains(" "))
            {
                return false;
            }

            // Attempt to parse using standard URI recognition
            var uri = TryCreateUri(urlString);
            if (uri?.Host is null)
            {
                uri = ExtractURLsFromString(urlString).FirstOrDefault();
            }
            if (uri?.Host is null)
            {
                uri = ExtractShortURLsFromString(urlString).FirstOrDefault();
            }
            if (uri?.Host is null)
            {
                uri = ExtractIncompleteURLsFromString(urlString).FirstOrDefault();
            }
            if (uri?.Host is null)
            {
                uri = ExtractIPAddressesFromString(urlString).FirstOrDefault();
            }
            if (uri?.Host != null && uri?.Scheme != null)
            {
                return true;
            }
            return false;
        }

        // List of file extensions webview2 can open directly
        private static readonly HashSet<string> BrowserOpenableExtensions = new(StringComparer.OrdinalIgnoreCase)
            {
                ".pdf", ".html", ".htm", ".php", ".aspx", ".asp", ".jsp"
            };
        public static bool IsBrowserViewable(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return false;

            // If path has no extension, assume it’s viewable
            var ext = Path.GetExtension(uri.AbsolutePath);
            if (string.IsNullOrEmpty(ext))
                return true;

            // Only allow known viewable extensions
            return BrowserOpenableExtensions.Contains(ext, StringComparer.InvariantCultureIgnoreCase);
        }
        public static string TrimProtocolFromUrl(string urlString)
        {
            if (string.IsNullOrEmpty(urlString))
            {
                return urlString;
            }

            // Regex to match and remove any leading protocol
            var regexPattern = @"^[a-zA-Z]+:\/\/";
            return Regex.Replace(urlString, regexPattern, string.Empty);
        }

        public static bool IsWebsiteRoot(string uriString)
        {
            if (string.IsNullOrWhiteSpace(uriString))
            {
                return false;
            }

            // Try to detecrt URL scheme if missing.
            string inputToCheck = uriString;

            if (!inputToCheck.Contains("://"))
            {
                // Prepend a default scheme for parsing
                inputToCheck = "http://" + inputToCheck;
            }

            if (Uri.TryCreate(inputToCheck, UriKind.Absolute, out var uri))
            {
                return uri?.AbsolutePath == "/";
            }
            return false;
        }



        // Extracts the domain from a URL string without any prefix or protocol
        /*
         Example 
            ExtractDomain("https://www.example.com") => "www.example.com"
            ExtractDomain("example.com")             => "example.com"
            ExtractDomain("http://abc.example.com/path") => "abc.example.com"
         */
        public static string? ExtractDomain(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
                return null;

            // If the source has no protocol,
            // prepend "https://" so that Uri class can parse it.
            if (!source.Contains("://", StringComparison.Ordinal))
            {
                source = "https://" + source;
            }

            if (Uri.TryCreate(source, UriKind.Absolute, out var uriResult))
            {
                // DnsSafeHost is a nice way to get the domain as a “safe” string
                // (Host + IDN conversions as needed)
                return uriResult.DnsSafeHost;
            }
            else
            {
                // If parsing fails, return null
                return null;
            }
        }




        // Extracts potential IP addresses from a string.
        private static IEnumerable<Uri> ExtractIPAddressesFromString(string text)
        {
            var pattern = @"\b(?:\d{1,3}\.){3}\d{1,3}\b"; // Finds potential IPv4 addresses
            return ExtractURLsUsingRegex(text, pattern);
        }

        // Validates whether a host is a valid domain
        private static bool IsValidHost(string host)
        {
            // Simple host validation: ensure it has no spaces and does not start or end with a hyphen
            return !host.Contains(" ") && !host.StartsWith("-") && !host.EndsWith("-");
        }

        // Extracts complete URLs (like http://example.com) from a string, supporting any TLD
        private static IEnumerable<Uri> ExtractURLsFromString(string text)
        {
            var pattern = @"(https?:\/\/)?([a-zA-Z0-9-]+\.){2,}[a-zA-Z]{2,}(\/[^\s]*)?";
            return ExtractURLsUsingRegex(text, pattern);
        }

        // Extracts shortened URLs (like bit.ly/abcd or short.url/xyz) from a string
        private static IEnumerable<Uri> ExtractShortURLsFromString(string text)
        {
            var pattern = @"https?:\/\/\S+|[a-zA-Z0-9.-]+\.[a-zA-Z]{2,6}\/\S*";
            return ExtractURLsUsingRegex(text, pattern);
        }

        // Extracts URLs or domains without "http://" or "https://", supporting any TLD and optional protocol
        private static IEnumerable<Uri> ExtractIncompleteURLsFromString(string text)
        {
            var pattern = @"(?:(?:https?:\/\/)?)[a-zA-Z0-9.-]+\.[a-zA-Z]{2,6}";
            return ExtractURLsUsingRegex(text, pattern);
        }

        // Helper method to attempt to create a Uri from a string, returning null if unsuccessful
        private static Uri? TryCreateUri(string urlString)
        {
            return Uri.TryCreate(urlString, UriKind.Absolute, out var uri) ? uri : null;
        }
        static IEnumerable<Uri> ExtractURLsUsingRegex(string input, string pattern)
        {
            // Matches URLs or domains based on the pattern
            var matches = Regex.Matches(input, pattern);

            foreach (Match match in matches)
            {
                var matchedString = match.Value;

                // If protocol is not included, prepend "https://"
                if (!matchedString.StartsWith("http://") && !matchedString.StartsWith("https://"))
                {
                    matchedString = "https://" + matchedString;
                }

                // Validate and create URI
                if (Uri.TryCreate(matchedString, UriKind.Absolute, out var uri))
                {
                    if (IsValidHost(uri.Host))
                    {
                        yield return uri;
                    }
                }
            }
        }
    }
}
