using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CyviNor.Common.Extensions
{
    /// <summary>
    /// Helpers for the domains of split tunnelling.
    /// </summary>
    public static class DomainDetailsExtensions
    {
        private const int RequestTimeoutSeconds = 10;

        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds) };
        private static readonly Regex _linkTagRegex = new Regex(@"<link\b[^>]*>", RegexOptions.IgnoreCase);
        private static readonly Regex _iconRelRegex = new Regex(@"\brel\s*=\s*[""']?[^""'>]*\bicon\b", RegexOptions.IgnoreCase);
        private static readonly Regex _hrefRegex = new Regex(@"\bhref\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);

        /// <summary>
        /// The address of the domain's icon: the icon its home page links to, else the site's /favicon.ico.
        /// </summary>
        /// <param name="domain">The domain name, e.g. example.com.</param>
        /// <returns>An absolute URL.</returns>
        public static async Task<string> ExtractDomainIconUrl(string domain)
        {
            Uri homePage = new Uri($"https://{domain}/");
            string fallback = new Uri(homePage, "/favicon.ico").AbsoluteUri;

            try
            {
                using HttpResponseMessage response = await _httpClient.GetAsync(homePage);
                if (!response.IsSuccessStatusCode)
                {
                    return fallback;
                }

                Uri pageUri = response.RequestMessage?.RequestUri ?? homePage;
                string html = await response.Content.ReadAsStringAsync();

                foreach (Match linkTag in _linkTagRegex.Matches(html))
                {
                    if (!_iconRelRegex.IsMatch(linkTag.Value))
                    {
                        continue;
                    }

                    Match href = _hrefRegex.Match(linkTag.Value);
                    if (!href.Success)
                    {
                        continue;
                    }

                    string value = System.Net.WebUtility.HtmlDecode(href.Groups[1].Success ? href.Groups[1].Value
                        : href.Groups[2].Success ? href.Groups[2].Value : href.Groups[3].Value);
                    if (!string.IsNullOrWhiteSpace(value) && Uri.TryCreate(pageUri, value.Trim(), out Uri iconUri)
                        && (iconUri.Scheme == Uri.UriSchemeHttp || iconUri.Scheme == Uri.UriSchemeHttps))
                    {
                        return iconUri.AbsoluteUri;
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // the site does not answer: its default icon address is the best guess
            }

            return fallback;
        }
    }
}
