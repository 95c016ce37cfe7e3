// Stand-in for the maker's VpnSDK: the SDK object SDKBuilder creates. A plain stand-in of the VPN service, the sign-in
// and the tunnel: no host is called, no tunnel device is touched. This part: sign-in, account, server list, settings, events.
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using VpnSDK.Common.Enums;
using VpnSDK.Common.Settings;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Extensions;
using VpnSDK.Interfaces;
using VpnSDK.Networks;

namespace VpnSDK
{
    public partial class StandInSdk : ISDKInternal
    {
        /// <summary>
        /// The server list, beside the SDK's assembly.
        /// </summary>
        public const string ServerListFileName = "vpnsdk-servers.json";

        private static readonly TimeSpan _tokenLifetime = TimeSpan.FromHours(1);

        private readonly object _lock = new object();
        private readonly SDKConfiguration _configuration;
        private readonly ILogger _logger;
        private readonly StandInNetworking _networking;
        private readonly Dictionary<Driver, Version> _installedDrivers = new Dictionary<Driver, Version>();

        private StandInAccount _account = new StandInAccount();
        private ServerList _serverList;
        private IReadOnlyList<ILocationComposite> _vpnNetworks = Array.Empty<ILocationComposite>();
        private IReadOnlyList<ILocationComposite> _dedicatedIpServerLocations = Array.Empty<ILocationComposite>();
        private StandInUser _user;
        private string _username;
        private Token _token;
        private bool _isDisposed;

        private KillSwitchType _killSwitch = KillSwitchType.Off;
        private bool _allowLocalAdaptersWhenConnected = true;
        private bool _allowDnsQueries;
        private bool _disableDnsLeakProtection;
        private bool _disableIPv6LeakProtection;
        private bool _isSplitTunnelEnabled;
        private SplitTunnelMode _splitTunnelMode = SplitTunnelMode.Disabled;
        private List<SplitTunnelApp> _splitTunnelAllowedApps = new List<SplitTunnelApp>();
        private List<SplitTunnelDomain> _splitTunnelAllowedDomains = new List<SplitTunnelDomain>();
        private bool _isThreatProtectionEnabled;

        internal StandInSdk(SDKConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = configuration.LoggerProviders.FirstOrDefault()?.CreateLogger("VpnSDK") ?? NullLogger.Instance;
            _networking = new StandInNetworking(Raise);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<AuthenticationStatus> AuthenticationStatusChanged;

        public event TokenRefreshedEventHandler TokenRefreshed;

        public event EventHandler<RefreshLocationListStatus> LocationsRefreshStatusChanged;

        public event EventHandler<RefreshLocationListStatus> DedicatedIpServerLocationsRefreshStatusChanged;

        public event EventHandler<string> DedicatedIpRevoked;

        public event EventHandler<ISDKError> ErrorRaised;

        public event UserLocationStatusChangedEventHandler UserLocationStatusChanged;

        public IUser User => _user;

        public bool IsDisposed => _isDisposed;

        public IReadOnlyList<ILocationComposite> VpnNetworks => _vpnNetworks;

        public IReadOnlyList<ILocationComposite> DedicatedIpServerLocations => _dedicatedIpServerLocations;

        /// <summary>
        /// The protocols this device can use: those the SDK was given settings for, and IKEv2 (Windows' own) on Windows.
        /// </summary>
        public IReadOnlyDictionary<NetworkConnectionType, bool> AvailableProtocols
        {
            get
            {
                var protocols = new Dictionary<NetworkConnectionType, bool>
                {
                    [NetworkConnectionType.WireGuard] = _configuration.WireguardConfiguration != null,
                    [NetworkConnectionType.OpenVpn] = _configuration.OpenVpnConfiguration != null,
                    [NetworkConnectionType.Standard] = OperatingSystem.IsWindows()
                };
                protocols[NetworkConnectionType.Auto] = protocols.Values.Any(available => available);
                return protocols;
            }
        }

        public bool IsElevated => Environment.IsPrivilegedProcess;

        public KillSwitchType KillSwitch
        {
            get => _killSwitch;
            set => SetSetting(ref _killSwitch, value, nameof(KillSwitch));
        }

        public bool AllowLocalAdaptersWhenConnected
        {
            get => _allowLocalAdaptersWhenConnected;
            set => SetSetting(ref _allowLocalAdaptersWhenConnected, value, nameof(AllowLocalAdaptersWhenConnected));
        }

        public bool AllowDnsQueries
        {
            get => _allowDnsQueries;
            set => SetSetting(ref _allowDnsQueries, value, nameof(AllowDnsQueries));
        }

        public bool DisableDNSLeakProtection
        {
            get => _disableDnsLeakProtection;
            set => SetSetting(ref _disableDnsLeakProtection, value, nameof(DisableDNSLeakProtection));
        }

        public bool DisableIPv6LeakProtection
        {
            get => _disableIPv6LeakProtection;
            set => SetSetting(ref _disableIPv6LeakProtection, value, nameof(DisableIPv6LeakProtection));
        }

        public bool IsSplitTunnelEnabled
        {
            get => _isSplitTunnelEnabled;
            set => SetSetting(ref _isSplitTunnelEnabled, value, nameof(IsSplitTunnelEnabled));
        }

        public SplitTunnelMode SplitTunnelMode
        {
            get => _splitTunnelMode;
            set => SetSetting(ref _splitTunnelMode, value, nameof(SplitTunnelMode));
        }

        public List<SplitTunnelApp> SplitTunnelAllowedApps
        {
            get => _splitTunnelAllowedApps;
            set => SetSetting(ref _splitTunnelAllowedApps, value ?? new List<SplitTunnelApp>(), nameof(SplitTunnelAllowedApps));
        }

        public List<SplitTunnelDomain> SplitTunnelAllowedDomains
        {
            get => _splitTunnelAllowedDomains;
            set => SetSetting(ref _splitTunnelAllowedDomains, value ?? new List<SplitTunnelDomain>(), nameof(SplitTunnelAllowedDomains));
        }

        public bool IsThreatProtectionEnabled
        {
            get => _isThreatProtectionEnabled;
            set => SetSetting(ref _isThreatProtectionEnabled, value, nameof(IsThreatProtectionEnabled));
        }

        public INetworking Networking => _networking;

        /// <summary>
        /// Test hook: sets what the VPN service records for the account (products, subscription, status, dedicated IPs).
        /// Nothing in the program calls it; without it the account is unpaid. A signed-in user sees the change at the
        /// next RefreshUserProducts or sign-in, as with a change made on the service.
        /// </summary>
        public void SetAccount(StandInAccount account)
        {
            lock (_lock)
            {
                _account = account ?? new StandInAccount();
            }
        }

        /// <summary>
        /// Test hook: the service ends the signed-in user's session (a revoked or lapsed token). Raises Failed, as the
        /// service's refusal of the session does; the program then logs out (NotAuthenticated). Nothing in the program calls it.
        /// </summary>
        public void ExpireSession()
        {
            lock (_lock)
            {
                RequireSession();
                _user = null;
                _token = null;
            }

            _logger.LogInformation("The session of {Username} has ended", _username);
            SetAuthenticationStatus(AuthenticationStatus.Failed);
        }

        public SDKConfiguration GetCurrentConfiguration()
        {
            return _configuration;
        }

        public async Task Login(string username, string password)
        {
            ThrowIfDisposed();
            SetAuthenticationStatus(AuthenticationStatus.InProgress);
            try
            {
                if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                {
                    throw new APIException(ApiErrorType.InvalidCredentials, "A user name and a password are required.");
                }

                Uri apiUrl = GetApiBaseUrl();
                _logger.LogInformation("Signing in {Username} at {ApiUrl}", username.Trim(), apiUrl);

                await RefreshServerInfo().ConfigureAwait(false);

                lock (_lock)
                {
                    _username = username.Trim();
                    _token = NewToken();
                    _user = new StandInUser(_username, Guid.NewGuid().ToString("N"), _account);
                    _dedicatedIpServerLocations = Array.Empty<ILocationComposite>();
                }
            }
            catch
            {
                SetAuthenticationStatus(AuthenticationStatus.Failed);
                SetAuthenticationStatus(AuthenticationStatus.NotAuthenticated);
                throw;
            }

            RaisePropertyChanged(nameof(User));
            SetAuthenticationStatus(AuthenticationStatus.Authenticated);
            PublishUserLocation();
        }

        public async Task Logout()
        {
            ThrowIfDisposed();
            await Disconnect().ConfigureAwait(false);

            lock (_lock)
            {
                _user = null;
                _username = null;
                _token = null;
                _dedicatedIpServerLocations = Array.Empty<ILocationComposite>();
            }

            _logger.LogInformation("Signed out");
            RaisePropertyChanged(nameof(User));
            SetAuthenticationStatus(AuthenticationStatus.NotAuthenticated);
        }

        public Task RefreshUserProducts(CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            cancellationToken.ThrowIfCancellationRequested();
            lock (_lock)
            {
                RequireSession();
                _user = new StandInUser(_username, _user.VpnCredential.Password, _account);
            }

            RaisePropertyChanged(nameof(User));
            return Task.CompletedTask;
        }

        public Task<Token> GetUserToken(CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            cancellationToken.ThrowIfCancellationRequested();
            bool refreshed = false;
            Token token;
            lock (_lock)
            {
                RequireSession();
                if (_token.ExpiresAt <= DateTime.UtcNow)
                {
                    if (!_configuration.AutomaticRefreshTokenHandling)
                    {
                        throw new APIException(ApiErrorType.AccessTokenExpired, "The access token has expired.");
                    }

                    _token = NewToken();
                    refreshed = true;
                }

                token = _token;
            }

            if (refreshed)
            {
                Raise(() => TokenRefreshed?.Invoke(this));
            }

            return Task.FromResult(token);
        }

        public async Task RefreshServerInfo()
        {
            ThrowIfDisposed();
            RaiseLocationsRefreshStatus(RefreshLocationListStatus.InProgress);
            ServerList serverList;
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, ServerListFileName);
                serverList = await Task.Run(() => ServerList.Load(path, _configuration.SynchronizationContext)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "The server list could not be read");
                RaiseLocationsRefreshStatus(RefreshLocationListStatus.Failed);
                throw;
            }

            lock (_lock)
            {
                _serverList = serverList;
                _vpnNetworks = new ILocationComposite[] { serverList.Network };
            }

            RaisePropertyChanged(nameof(VpnNetworks));
            RaiseLocationsRefreshStatus(RefreshLocationListStatus.RefreshCompleted);
        }

        public async Task RefreshDedicatedIpServerLocations()
        {
            ThrowIfDisposed();
            IReadOnlyList<string> serverIds;
            lock (_lock)
            {
                RequireSession();
                serverIds = _account.DedicatedIpServerIds;
            }

            Raise(() => DedicatedIpServerLocationsRefreshStatusChanged?.Invoke(this, RefreshLocationListStatus.InProgress));
            if (_serverList == null)
            {
                try
                {
                    await RefreshServerInfo().ConfigureAwait(false);
                }
                catch
                {
                    Raise(() => DedicatedIpServerLocationsRefreshStatusChanged?.Invoke(this, RefreshLocationListStatus.Failed));
                    throw;
                }
            }

            NetworkProxy dedicatedIpNetwork = _serverList.BuildDedicatedIpNetwork(serverIds.ToList());
            List<IServer> servers = dedicatedIpNetwork.FindAllItemsByType<IServer>().ToList();
            lock (_lock)
            {
                _dedicatedIpServerLocations = servers.Count == 0 ? Array.Empty<ILocationComposite>() : new ILocationComposite[] { dedicatedIpNetwork };
            }

            RaisePropertyChanged(nameof(DedicatedIpServerLocations));
            await RevokeMissingDedicatedIpAsync(servers).ConfigureAwait(false);

            if (servers.Count == 0)
            {
                Raise(() => DedicatedIpServerLocationsRefreshStatusChanged?.Invoke(this, RefreshLocationListStatus.Failed));
                throw new APIException(ApiErrorType.NoResults, "The account holds no dedicated IP.");
            }

            Raise(() => DedicatedIpServerLocationsRefreshStatusChanged?.Invoke(this, RefreshLocationListStatus.RefreshCompleted));
        }

        public Task<DriverInstallResult> InstallTapDriver()
        {
            ThrowIfDisposed();
            if (_configuration.OpenVpnConfiguration == null)
            {
                throw new UnsupportedProtocolException("OpenVPN was not configured for this SDK.");
            }

            if (!IsElevated)
            {
                return Task.FromResult(DriverInstallResult.Failed);
            }

            lock (_lock)
            {
                _installedDrivers[Driver.OpenVpn] = typeof(StandInSdk).Assembly.GetName().Version;
            }

            RaisePropertyChanged(nameof(TapDriverDescription));
            return Task.FromResult(DriverInstallResult.Success);
        }

        public Version GetDriverVersion(Driver driver)
        {
            lock (_lock)
            {
                return _installedDrivers.TryGetValue(driver, out Version version) ? version : null;
            }
        }

        /// <summary>
        /// The TAP adapter's name once the TAP driver is installed.
        /// </summary>
        public string TapDriverDescription => GetDriverVersion(Driver.OpenVpn) == null ? null : _configuration.OpenVpnConfiguration?.TapDeviceFriendlyName;

        public string DcoDriverDescription => null;

        /// <summary>
        /// Another VPN connection active on the device: the stand-in looks at no device, so it finds none.
        /// </summary>
        public string GetActiveVpnConnectionName()
        {
            return null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public async ValueTask DisposeAsync()
        {
            if (!_isDisposed)
            {
                await Disconnect().ConfigureAwait(false);
            }

            Dispose();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                CancelPendingConnect();
                TearDownTunnel();
            }

            _isDisposed = true;
        }

        private Uri GetApiBaseUrl()
        {
            foreach (string url in _configuration.ApiBaseUrls ?? Array.Empty<string>())
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    return uri;
                }
            }

            throw new EndpointsUnreachableException("No API address was configured.");
        }

        private void RequireSession()
        {
            if (_user == null)
            {
                throw new OAuthException("No user is signed in.");
            }
        }

        private static Token NewToken()
        {
            return new Token
            {
                AccessToken = Guid.NewGuid().ToString("N"),
                ExpiresAt = DateTime.UtcNow.Add(_tokenLifetime)
            };
        }

        private void PublishUserLocation()
        {
            NetworkGeolocation location = GetUserLocation();
            Raise(() => UserLocationStatusChanged?.Invoke(this, OperationStatus.Running, null));
            Raise(() => UserLocationStatusChanged?.Invoke(this, location == null ? OperationStatus.Failed : OperationStatus.Success, location));
        }

        private void SetAuthenticationStatus(AuthenticationStatus status)
        {
            Raise(() => AuthenticationStatusChanged?.Invoke(this, status));
        }

        private void RaiseLocationsRefreshStatus(RefreshLocationListStatus status)
        {
            Raise(() => LocationsRefreshStatusChanged?.Invoke(this, status));
        }

        private void RaisePropertyChanged(string propertyName)
        {
            Raise(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
        }

        private void SetSetting<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// Raises an event on the context the SDK was built on (queued, so in order), or at once without one.
        /// </summary>
        private void Raise(Action raise)
        {
            void Invoke()
            {
                try
                {
                    raise();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "An SDK event handler failed");
                }
            }

            SynchronizationContext context = _configuration.SynchronizationContext;
            if (context == null)
            {
                Invoke();
            }
            else
            {
                context.Post(_ => Invoke(), null);
            }
        }

        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
        }
    }
}
