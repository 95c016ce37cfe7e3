// Stand-in for the maker's VpnSDK: the SDK object SDKBuilder creates. This part: the link checker. The URL is judged
// here instead of by the link checker API: a URL that names no host cannot be resolved; one whose host or path carries
// a test marker ("malware", "phishing") is harmful; any other is safe. Feedback is recorded.
using Microsoft.Extensions.Logging;
using VpnSDK.Common.Enums;
using VpnSDK.DTO;
using VpnSDK.Enums;

namespace VpnSDK
{
    public partial class StandInSdk
    {
        private static readonly string[] _harmfulMarkers = { "malware", "phishing" };

        private readonly Dictionary<string, LinkAnalysisResult> _analyses = new Dictionary<string, LinkAnalysisResult>();
        private readonly List<LinkCheckerFeedback> _linkCheckerFeedback = new List<LinkCheckerFeedback>();

        /// <summary>
        /// The feedback received through SubmitLinkCheckerFeedback, oldest first.
        /// </summary>
        public IReadOnlyList<LinkCheckerFeedback> SubmittedLinkCheckerFeedback
        {
            get
            {
                lock (_lock)
                {
                    return _linkCheckerFeedback.ToList();
                }
            }
        }

        public Task<LinkAnalysisResult> AnalyseLink(string url, string language, string apiUrl, CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            cancellationToken.ThrowIfCancellationRequested();
            lock (_lock)
            {
                RequireSession();
            }

            RequireHttpUrl(apiUrl);

            string text = url?.Trim() ?? string.Empty;
            string candidate = text.Contains("://", StringComparison.Ordinal) ? text : "https://" + text;
            if (text.Length == 0
                || text.Any(char.IsWhiteSpace)
                || !Uri.TryCreate(candidate, UriKind.Absolute, out Uri uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || (uri.HostNameType == UriHostNameType.Dns && !uri.Host.Contains('.')))
            {
                throw new LinkAnalysisException(ApiErrorType.GOOGLE_UNABLE_TO_RESOLVE_URL, $"The URL '{url}' names no host that can be resolved.");
            }

            string[] classification = _harmfulMarkers
                .Where(marker => uri.Host.Contains(marker, StringComparison.OrdinalIgnoreCase)
                                 || uri.AbsolutePath.Contains(marker, StringComparison.OrdinalIgnoreCase))
                .Select(marker => char.ToUpperInvariant(marker[0]) + marker.Substring(1))
                .ToArray();

            var result = new LinkAnalysisResult
            {
                AnalysisId = Guid.NewGuid().ToString("N"),
                OriginalUrl = url,
                Verdict = classification.Length > 0 ? LinkRiskLevel.Harmful : LinkRiskLevel.Safe,
                Classification = classification,
                HasSensitiveScreenshot = classification.Length > 0,
                Screenshot = null
            };

            lock (_lock)
            {
                _analyses[result.AnalysisId] = result;
            }

            _logger.LogInformation("Link {Url} judged {Verdict} ({Language})", url, result.Verdict, language);
            return Task.FromResult(result);
        }

        public Task SubmitLinkCheckerFeedback(string analysisId, bool isAutomatic, LinkAnalysisFeedbackType feedbackType, string message, string apiUrl)
        {
            ThrowIfDisposed();
            if (feedbackType == LinkAnalysisFeedbackType.None)
            {
                throw new ArgumentException("A positive or negative feedback is required.", nameof(feedbackType));
            }

            RequireHttpUrl(apiUrl);
            lock (_lock)
            {
                RequireSession();
                if (analysisId == null || !_analyses.ContainsKey(analysisId))
                {
                    throw new LinkAnalysisException(ApiErrorType.Analysis_NotExists_Id, $"No analysis '{analysisId}'.");
                }

                _linkCheckerFeedback.Add(new LinkCheckerFeedback
                {
                    AnalysisId = analysisId,
                    IsAutomatic = isAutomatic,
                    FeedbackType = feedbackType,
                    Message = message,
                    ApiUrl = apiUrl
                });
            }

            return Task.CompletedTask;
        }

        private static void RequireHttpUrl(string apiUrl)
        {
            if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            {
                throw new EndpointsUnreachableException($"'{apiUrl}' is not an API address.");
            }
        }
    }
}
