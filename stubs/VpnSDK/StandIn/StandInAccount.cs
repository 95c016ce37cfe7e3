// Stand-in for the maker's VpnSDK: what the VPN service records for the account, and the signed-in user built from it.
using System.Net;
using System.Text;
using System.Text.Json;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace VpnSDK
{
    /// <summary>
    /// The account as the VPN service records it. The default is an unpaid account: no products, no subscription.
    /// Only a test sets another (StandInSdk.SetAccount); nothing in the program does.
    /// </summary>
    public sealed class StandInAccount
    {
        public IReadOnlyList<string> Products { get; init; } = Array.Empty<string>();

        /// <summary>
        /// The end of the paid VPN subscription (UTC); the subscription is active while it is in the future.
        /// </summary>
        public DateTime? SubscriptionExpiry { get; init; }

        /// <summary>
        /// The status the service reports (e.g. Suspended); when null it follows the subscription: Active or Cancelled.
        /// </summary>
        public AccountStatus? Status { get; init; }

        public string SignupSource { get; init; }

        /// <summary>
        /// The dedicated-IP servers (ids of the data file's dedicatedIpServers) the account holds.
        /// </summary>
        public IReadOnlyList<string> DedicatedIpServerIds { get; init; } = Array.Empty<string>();

        internal bool HasActiveSubscription => SubscriptionExpiry.HasValue && SubscriptionExpiry.Value.ToUniversalTime() > DateTime.UtcNow;

        internal AccountStatus EffectiveStatus => Status ?? (HasActiveSubscription ? AccountStatus.Active : AccountStatus.Cancelled);
    }

    internal sealed class StandInUser : IUser
    {
        public StandInUser(string username, string vpnSecret, StandInAccount account)
        {
            EmailAddress = username.Contains('@') ? username : null;
            VpnCredential = new NetworkCredential(username, vpnSecret);
            Status = account.EffectiveStatus;
            SubscriptionExpiry = account.SubscriptionExpiry;
            Products = account.Products.ToArray();
            SignupSource = account.SignupSource;
            DedicatedIpsCount = account.DedicatedIpServerIds.Count;
            WebProtectionJwt = Products.Length == 0 ? null : CreateUnsignedJwt(username, Products, account.SubscriptionExpiry);
        }

        public string EmailAddress { get; }

        public NetworkCredential VpnCredential { get; }

        public AccountStatus Status { get; }

        public DateTime? SubscriptionExpiry { get; }

        public string[] Products { get; }

        public string SignupSource { get; }

        public int DedicatedIpsCount { get; }

        public string WebProtectionJwt { get; }

        private static string CreateUnsignedJwt(string subject, string[] products, DateTime? expiry)
        {
            string header = Base64Url(JsonSerializer.Serialize(new { alg = "none", typ = "JWT" }));
            long expires = new DateTimeOffset(expiry ?? DateTime.UtcNow).ToUnixTimeSeconds();
            string payload = Base64Url(JsonSerializer.Serialize(new { sub = subject, products, exp = expires }));
            return header + "." + payload + ".";
        }

        private static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    internal sealed class StandInConnectionInfo : IConnectionInfo
    {
        public ILocationComponent LocationComponent { get; init; }

        public VpnRoutingMode RoutingMode { get; init; }

        public DoubleHopInfo DoubleHop { get; init; }

        public NetworkConnectionType Protocol { get; init; }

        public QuantumEncryptionInfo QuantumEncryption { get; init; }
    }

    /// <summary>
    /// A link checker feedback the stand-in received.
    /// </summary>
    public sealed class LinkCheckerFeedback
    {
        public string AnalysisId { get; init; }

        public bool IsAutomatic { get; init; }

        public LinkAnalysisFeedbackType FeedbackType { get; init; }

        public string Message { get; init; }

        public string ApiUrl { get; init; }
    }
}
