// Stand-in for the maker's VpnSDK: the signed-in user, the active connection and the connection configurations.
using System.Net;
using VpnSDK.DTO;
using VpnSDK.Enums;

namespace VpnSDK.Interfaces
{
    public interface IUser
    {
        string EmailAddress { get; }

        NetworkCredential VpnCredential { get; }

        AccountStatus Status { get; }

        DateTime? SubscriptionExpiry { get; }

        string[] Products { get; }

        string SignupSource { get; }

        int DedicatedIpsCount { get; }

        string WebProtectionJwt { get; }
    }

    public interface IConnectionInfo
    {
        ILocationComponent LocationComponent { get; }

        VpnRoutingMode RoutingMode { get; }

        DoubleHopInfo DoubleHop { get; }

        NetworkConnectionType Protocol { get; }

        QuantumEncryptionInfo QuantumEncryption { get; }
    }

    public interface IConnectionConfiguration
    {
        NetworkConnectionType ConnectionType { get; }
    }

    /// <summary>
    /// An error the SDK raises outside a call (ErrorRaised).
    /// </summary>
    public interface ISDKError
    {
    }
}
