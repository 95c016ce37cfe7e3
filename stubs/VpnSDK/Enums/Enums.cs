// Stand-in for the maker's VpnSDK: the enums of VpnSDK.Enums and VpnSDK.Common.Enums, one set of names for the
// callers of several versions.
namespace VpnSDK.Enums
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    public enum AuthenticationStatus
    {
        NotAuthenticated,
        InProgress,
        Authenticated,
        Failed
    }

    public enum KillSwitchType
    {
        Off,
        Strict,
        BlockNetworkInterfaces,
        AllowProcesses
    }

    public enum NetworkConnectionType
    {
        Auto,
        WireGuard,
        OpenVpn,
        Standard
    }

    public enum NetworkProtocolType
    {
        UDP,
        TCP
    }

    public enum RefreshLocationListStatus
    {
        InProgress,
        RefreshCompleted,
        Failed
    }

    public enum OperationStatus
    {
        Running,
        Success,
        Failed
    }

    public enum AccountStatus
    {
        Unknown,
        Active,
        Cancelled,
        OnHold,
        Suspended,
        Closed
    }

    public enum ApiErrorType
    {
        InvalidCredentials,
        AccessTokenExpired,
        RefreshTokenExpired,
        RefreshTokenDoesNotExist,
        RefreshTokenCorrupted,
        AccountIsNotConfigured,
        EmailVerificationNeeded,
        NoResults,
        FeatureUnavailable,
        InvalidDoubleHopLocations,
        GOOGLE_UNABLE_TO_RESOLVE_URL,
        PARTIAL_BLOCK,
        FULL_BLOCK,
        Analysis_NotExists_Id
    }

    public enum VpnRoutingMode
    {
        SingleHop,
        DoubleHop
    }

    public enum TrustLevel
    {
        Trusted,
        Untrusted
    }

    public enum DriverInstallResult
    {
        Success,
        SuccessRebootRequired,
        Failed
    }

    /// <summary>
    /// The drivers the product installs; the values are those the installer's UPDATEDRIVER property carries.
    /// </summary>
    [Flags]
    public enum Driver
    {
        None = 0,
        OpenVpn = 1,
        OpenDCO = 2,
        Callout = 4
    }

    public enum LinkAnalysisFeedbackType
    {
        None,
        Positive,
        Negative
    }
}

namespace VpnSDK.Common.Enums
{
    [Flags]
    public enum ServerFeature
    {
        None = 0,
        Ram = 1
    }

    public enum LinkRiskLevel
    {
        Safe,
        Suspected,
        Harmful
    }

    public enum SplitTunnelMode
    {
        Disabled,
        Interactive
    }
}
