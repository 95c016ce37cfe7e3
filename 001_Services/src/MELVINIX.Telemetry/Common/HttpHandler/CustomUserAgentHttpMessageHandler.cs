using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MELVINIX.Telemetry.Common.HttpHandler
{
    /// <summary>
    /// Replaces the User-Agent header of every request with the configured one.
    /// </summary>
    internal class CustomUserAgentHttpMessageHandler : DelegatingHandler
    {
        private readonly string _userAgent;

        public CustomUserAgentHttpMessageHandler(HttpMessageHandler innerHandler, string userAgent)
            : base(innerHandler)
        {
            _userAgent = userAgent;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.UserAgent.Clear();
            request.Headers.TryAddWithoutValidation(@"User-Agent", _userAgent);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
