// Stand-in for the maker's VpnSDK: the SDK interfaces the program holds (ISDKBase, ISDK, ISDKInternal) and their events.
using System.Collections.ObjectModel;
using System.ComponentModel;
using VpnSDK.Common.Enums;
using VpnSDK.Common.Settings;
using VpnSDK.DTO;
using VpnSDK.Enums;

namespace VpnSDK.Interfaces
{
    public delegate void VpnConnectionStatusChangedEventHandler(object sender, ConnectionStatus previous, ConnectionStatus current);

    public delegate void OperationStatusChangedEventHandler(object sender, OperationStatus status, Exception exception);

    public delegate void UserLocationStatusChangedEventHandler(object sender, OperationStatus status, NetworkGeolocation location);

    public delegate void TokenRefreshedEventHandler(ISDK sender);

    /// <summary>
    /// Sign-in part of the SDK.
    /// </summary>
    public interface ISDKBase : INotifyPropertyChanged, IDisposable, IAsyncDisposable
    {
        event EventHandler<AuthenticationStatus> AuthenticationStatusChanged;

        event TokenRefreshedEventHandler TokenRefreshed;

        IUser User { get; }

        bool IsDisposed { get; }

        Task Login(string username, string password);

        Task Logout();

        Task RefreshUserProducts(CancellationToken cancellationToken = default);

        Task<Token> GetUserToken(CancellationToken cancellationToken = default);

        SDKConfiguration GetCurrentConfiguration();
    }

    /// <summary>
    /// VPN part of the SDK: server list, connection and its settings.
    /// </summary>
    public interface ISDK : ISDKBase
    {
        event VpnConnectionStatusChangedEventHandler VpnConnectionStatusChanged;

        event EventHandler<RefreshLocationListStatus> LocationsRefreshStatusChanged;

        event EventHandler<RefreshLocationListStatus> DedicatedIpServerLocationsRefreshStatusChanged;

        event EventHandler<string> DedicatedIpRevoked;

        event OperationStatusChangedEventHandler QuantumEncryptionStatusChanged;

        event EventHandler<ISDKError> ErrorRaised;

        event UserLocationStatusChangedEventHandler UserLocationStatusChanged;

        IReadOnlyList<ILocationComposite> VpnNetworks { get; }

        IReadOnlyList<ILocationComposite> DedicatedIpServerLocations { get; }

        IReadOnlyDictionary<NetworkConnectionType, bool> AvailableProtocols { get; }

        IConnectionInfo ActiveConnectionInformation { get; }

        bool IsConnected { get; }

        bool IsConnecting { get; }

        bool IsDisconnecting { get; }

        bool IsDisconnected { get; }

        bool IsConnectionCancelled { get; }

        bool IsElevated { get; }

        string TapDriverDescription { get; }

        string DcoDriverDescription { get; }

        KillSwitchType KillSwitch { get; set; }

        bool AllowLocalAdaptersWhenConnected { get; set; }

        bool AllowDnsQueries { get; set; }

        bool DisableDNSLeakProtection { get; set; }

        bool DisableIPv6LeakProtection { get; set; }

        bool IsSplitTunnelEnabled { get; set; }

        SplitTunnelMode SplitTunnelMode { get; set; }

        List<SplitTunnelApp> SplitTunnelAllowedApps { get; set; }

        List<SplitTunnelDomain> SplitTunnelAllowedDomains { get; set; }

        INetworking Networking { get; }

        Task RefreshServerInfo();

        Task RefreshDedicatedIpServerLocations();

        Task Connect(ILocationComponent location, IConnectionConfiguration configuration, CancellationToken cancellationToken = default);

        Task Connect(ILocationComponent location, IEnumerable<IConnectionConfiguration> configurations, CancellationToken cancellationToken = default);

        Task Disconnect();

        Task<DriverInstallResult> InstallTapDriver();

        Version GetDriverVersion(Driver driver);

        string GetActiveVpnConnectionName();
    }

    /// <summary>
    /// What the maker's own applications reach beyond the VPN: threat protection switch and the link checker.
    /// </summary>
    public interface ISDKInternal : ISDK
    {
        bool IsThreatProtectionEnabled { get; set; }

        Task<LinkAnalysisResult> AnalyseLink(string url, string language, string apiUrl, CancellationToken cancellationToken = default);

        Task SubmitLinkCheckerFeedback(string analysisId, bool isAutomatic, LinkAnalysisFeedbackType feedbackType, string message, string apiUrl);
    }

    /// <summary>
    /// The network the device is on and whether it is trusted.
    /// </summary>
    public interface INetworking
    {
        event EventHandler<TrustLevel> TrustLevelChanged;

        TrustLevel TrustLevel { get; }

        bool TrustEthernetNetworks { get; set; }

        bool TrustCellularNetworks { get; set; }

        ObservableCollection<string> TrustedWiFiSSIDs { get; }

        ObservableCollection<WifiInformation> AvailableWiFis { get; }

        void RescanWiFiNetworks();
    }
}
