// Stand-in for the maker's VpnSDK: the SDK object SDKBuilder creates. This part: the tunnel. Connect checks the
// account, the location and the configuration, then moves the status through Connecting to Connected; no tunnel device
// is touched. Disconnect (or a cancel) moves it back to Disconnected.
using System.Net;
using Microsoft.Extensions.Logging;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Extensions;
using VpnSDK.Interfaces;
using VpnSDK.Networks;

namespace VpnSDK
{
    public partial class StandInSdk
    {
        private static readonly TimeSpan _tunnelStepDelay = TimeSpan.FromMilliseconds(200);

        private ConnectionStatus _connectionStatus = ConnectionStatus.Disconnected;
        private StandInConnectionInfo _activeConnection;
        private CancellationTokenSource _connectCancellation;
        private Task _connectAttempt;
        private bool _isConnectionCancelled;

        public event VpnConnectionStatusChangedEventHandler VpnConnectionStatusChanged;

        public event OperationStatusChangedEventHandler QuantumEncryptionStatusChanged;

        public IConnectionInfo ActiveConnectionInformation => _activeConnection;

        public bool IsConnected => _connectionStatus == ConnectionStatus.Connected;

        public bool IsConnecting => _connectionStatus == ConnectionStatus.Connecting;

        public bool IsDisconnecting => _connectionStatus == ConnectionStatus.Disconnecting;

        public bool IsDisconnected => _connectionStatus == ConnectionStatus.Disconnected;

        /// <summary>
        /// Whether the last connection attempt ended by a cancel.
        /// </summary>
        public bool IsConnectionCancelled => _isConnectionCancelled;

        public Task Connect(ILocationComponent location, IConnectionConfiguration configuration, CancellationToken cancellationToken = default)
        {
            return Connect(location, configuration == null ? null : new[] { configuration }, cancellationToken);
        }

        /// <summary>
        /// Connects to the location with the first configuration it offers a server for, in the order given.
        /// </summary>
        public async Task Connect(ILocationComponent location, IEnumerable<IConnectionConfiguration> configurations, CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            TunnelPlan plan;
            CancellationTokenSource attemptCancellation;
            TaskCompletionSource attemptDone;
            try
            {
                ArgumentNullException.ThrowIfNull(location);
                List<IConnectionConfiguration> configurationList = configurations?.Where(configuration => configuration != null).ToList();
                if (configurationList == null || configurationList.Count == 0)
                {
                    throw new ArgumentException("A connection configuration is required.", nameof(configurations));
                }

                lock (_lock)
                {
                    CheckAccountMayConnect();
                    if (_connectionStatus != ConnectionStatus.Disconnected)
                    {
                        throw new InvalidOperationException($"The tunnel is {_connectionStatus}.");
                    }

                    plan = PlanTunnel(location, configurationList);
                    attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    attemptDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    _connectCancellation = attemptCancellation;
                    _connectAttempt = attemptDone.Task;
                    _isConnectionCancelled = false;
                    _connectionStatus = ConnectionStatus.Connecting;
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Connect refused");
                Raise(() => ErrorRaised?.Invoke(this, new ConnectionError(e)));
                throw;
            }

            _logger.LogInformation("Connecting to {Server} over {Protocol}", plan.Exit.Id, plan.Configuration.ConnectionType);
            RaiseConnectionStatusChanged(ConnectionStatus.Disconnected, ConnectionStatus.Connecting);
            try
            {
                if (plan.Configuration is WireGuardConnectionConfiguration { UsePqc: false })
                {
                    RaiseQuantumEncryptionStatus(OperationStatus.Failed, new QuantumEncryptionDisabledException("Post-quantum key exchange was not asked for."));
                }
                else if (plan.UsesPqc)
                {
                    RaiseQuantumEncryptionStatus(OperationStatus.Running, null);
                }

                await Task.Delay(_tunnelStepDelay, attemptCancellation.Token).ConfigureAwait(false);

                lock (_lock)
                {
                    attemptCancellation.Token.ThrowIfCancellationRequested();
                    _activeConnection = plan.ToConnectionInfo();
                    _connectionStatus = ConnectionStatus.Connected;
                }

                if (plan.UsesPqc)
                {
                    RaiseQuantumEncryptionStatus(OperationStatus.Success, null);
                }

                RaiseConnectionStatusChanged(ConnectionStatus.Connecting, ConnectionStatus.Connected);
                RaisePropertyChanged(nameof(ActiveConnectionInformation));
                PublishUserLocation();
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Connect cancelled");
                lock (_lock)
                {
                    _isConnectionCancelled = true;
                    _activeConnection = null;
                    _connectionStatus = ConnectionStatus.Disconnected;
                }

                RaiseConnectionStatusChanged(ConnectionStatus.Connecting, ConnectionStatus.Disconnected);
                throw;
            }
            finally
            {
                lock (_lock)
                {
                    if (_connectCancellation == attemptCancellation)
                    {
                        _connectCancellation = null;
                    }
                }

                attemptCancellation.Dispose();
                attemptDone.SetResult();
            }
        }

        /// <summary>
        /// Ends the connection, or cancels the attempt under way.
        /// </summary>
        public async Task Disconnect()
        {
            Task pendingAttempt = CancelPendingConnect();
            if (pendingAttempt != null)
            {
                await pendingAttempt.ConfigureAwait(false);
            }

            lock (_lock)
            {
                if (_connectionStatus != ConnectionStatus.Connected)
                {
                    return;
                }

                _connectionStatus = ConnectionStatus.Disconnecting;
            }

            _logger.LogInformation("Disconnecting");
            RaiseConnectionStatusChanged(ConnectionStatus.Connected, ConnectionStatus.Disconnecting);
            await Task.Delay(_tunnelStepDelay).ConfigureAwait(false);
            TearDownTunnel();
            PublishUserLocation();
        }

        private Task CancelPendingConnect()
        {
            lock (_lock)
            {
                if (_connectionStatus != ConnectionStatus.Connecting || _connectCancellation == null)
                {
                    return null;
                }

                _connectCancellation.Cancel();
                return _connectAttempt;
            }
        }

        private void TearDownTunnel()
        {
            ConnectionStatus previous;
            lock (_lock)
            {
                previous = _connectionStatus;
                if (previous is not (ConnectionStatus.Connected or ConnectionStatus.Disconnecting))
                {
                    return;
                }

                _activeConnection = null;
                _connectionStatus = ConnectionStatus.Disconnected;
            }

            RaiseConnectionStatusChanged(previous, ConnectionStatus.Disconnected);
            RaisePropertyChanged(nameof(ActiveConnectionInformation));
        }

        /// <summary>
        /// The service's answer to a connect: refused without a session, for a closed, suspended or held account, and
        /// without an active subscription.
        /// </summary>
        private void CheckAccountMayConnect()
        {
            if (_user == null)
            {
                throw new APIException(ApiErrorType.AccessTokenExpired, "No user is signed in.");
            }

            AccountStatus status = _account.EffectiveStatus;
            if (status is AccountStatus.Suspended or AccountStatus.Closed or AccountStatus.OnHold)
            {
                throw new InvalidAccountException(status);
            }

            if (!_account.HasActiveSubscription)
            {
                throw new APIException(ApiErrorType.AccountIsNotConfigured, "The account has no active VPN subscription.");
            }
        }

        private TunnelPlan PlanTunnel(ILocationComponent location, List<IConnectionConfiguration> configurations)
        {
            if (_serverList == null)
            {
                throw new ServerListException("The server list has not been read.");
            }

            List<ServerProxy> exitServers = FindServers(location);
            IReadOnlyDictionary<NetworkConnectionType, bool> availableProtocols = AvailableProtocols;
            Exception refusal = null;
            foreach (IConnectionConfiguration item in configurations)
            {
                if (item is not ConnectionConfiguration configuration)
                {
                    throw new ArgumentException($"{item.GetType().Name} is not a configuration of this SDK.", nameof(configurations));
                }

                if (!availableProtocols.TryGetValue(configuration.ConnectionType, out bool available) || !available)
                {
                    refusal = new UnsupportedProtocolException($"{configuration.ConnectionType} is not available on this device.");
                    continue;
                }

                ServerProxy exit = PickServer(exitServers, configuration);
                if (exit == null)
                {
                    refusal = new UnsupportedProtocolException($"{location.Id} has no server for this {configuration.ConnectionType} configuration.");
                    continue;
                }

                ServerProxy entry = null;
                if (configuration.IsDoubleHop)
                {
                    if (configuration.DoubleHopEntry == null)
                    {
                        throw new InvalidServerException("The double-hop entry location is missing.");
                    }

                    List<ServerProxy> entryServers = FindServers(configuration.DoubleHopEntry);
                    if (entryServers.Any(server => exitServers.Any(other => other.CityCode == server.CityCode)))
                    {
                        throw new DoubleHopException(ApiErrorType.InvalidDoubleHopLocations, "The double-hop entry and exit are in the same city.");
                    }

                    entry = PickServer(entryServers, configuration);
                    if (entry == null)
                    {
                        refusal = new UnsupportedProtocolException($"{configuration.DoubleHopEntry.Id} has no server for this {configuration.ConnectionType} configuration.");
                        continue;
                    }
                }

                return new TunnelPlan(configuration, entry, exit);
            }

            throw refusal ?? new UnsupportedProtocolException("No configuration could be used.");
        }

        /// <summary>
        /// The servers in service at a location of the server list (or of the dedicated IPs); the best-available
        /// location and the network itself stand for every server.
        /// </summary>
        private List<ServerProxy> FindServers(ILocationComponent location)
        {
            NetworkProxy network = _serverList.Network;
            IEnumerable<ILocationComposite> trees = new ILocationComposite[] { network }.Concat(_dedicatedIpServerLocations);
            List<ILocationComponent> all = trees.SelectMany(tree => tree.FindAllItemsByType<ILocationComponent>()).ToList();

            List<ServerProxy> servers;
            if (location is IBestAvailableLocationComponent || location.Id == network.Id)
            {
                servers = network.FindAllItemsByType<ServerProxy>().ToList();
            }
            else
            {
                ILocationComponent match = location switch
                {
                    IServer => all.OfType<IServer>().FirstOrDefault(item => item.Id == location.Id),
                    ICity => all.OfType<ICity>().FirstOrDefault(item => item.Id == location.Id),
                    ICountry => all.OfType<ICountry>().FirstOrDefault(item => item.Id == location.Id),
                    _ => all.FirstOrDefault(item => item.Id == location.Id)
                };

                servers = match switch
                {
                    ServerProxy server => new List<ServerProxy> { server },
                    ILocationComposite composite => composite.FindAllItemsByType<ServerProxy>().ToList(),
                    _ => throw new InvalidServerException($"{location.Id} is not in the server list.")
                };
            }

            List<ServerProxy> inService = servers.Where(server => !server.Node.InMaintenance).ToList();
            if (inService.Count == 0)
            {
                throw new InvalidServerException($"{location.Id} has no server in service.");
            }

            return inService;
        }

        private static ServerProxy PickServer(IEnumerable<ServerProxy> servers, ConnectionConfiguration configuration)
        {
            return servers
                .Where(server => server.Node.Protocols.Contains(configuration.ConnectionType))
                .Where(server => configuration is not OpenVpnConnectionConfiguration openVpn
                                 || openVpn.Mode switch
                                 {
                                     OpenVpnMode.Scramble => server.Node.OpenVpnScramblePorts.Count > 0,
                                     OpenVpnMode.Standard => openVpn.Port == null || server.Node.OpenVpnPorts.Contains(openVpn.Port.Value),
                                     _ => true
                                 })
                .OrderBy(server => server.Node.Load ?? ushort.MaxValue)
                .FirstOrDefault();
        }

        private async Task RevokeMissingDedicatedIpAsync(List<IServer> dedicatedIpServers)
        {
            string revokedServerId;
            lock (_lock)
            {
                if (_activeConnection?.LocationComponent is not IServer server
                    || string.IsNullOrEmpty(server.DedicatedIpAddress)
                    || dedicatedIpServers.Any(item => item.Id == server.Id))
                {
                    return;
                }

                revokedServerId = server.Id;
            }

            _logger.LogInformation("Dedicated IP server {Server} was revoked", revokedServerId);
            await Disconnect().ConfigureAwait(false);
            Raise(() => DedicatedIpRevoked?.Invoke(this, revokedServerId));
        }

        private NetworkGeolocation GetUserLocation()
        {
            lock (_lock)
            {
                if (_activeConnection?.LocationComponent is ServerProxy server)
                {
                    string address = string.IsNullOrEmpty(server.DedicatedIpAddress) ? server.Node.IpAddress : server.DedicatedIpAddress;
                    ICity city = server.Parent as ICity;
                    return new NetworkGeolocation
                    {
                        IPAddress = IPAddress.TryParse(address, out IPAddress ipAddress) ? ipAddress : null,
                        City = server.CityName,
                        Country = server.CountryName,
                        Latitude = city?.GeoCoordinate.Latitude ?? double.NaN,
                        Longitude = city?.GeoCoordinate.Longitude ?? double.NaN
                    };
                }

                return _serverList?.ClientLocation;
            }
        }

        private void RaiseConnectionStatusChanged(ConnectionStatus previous, ConnectionStatus current)
        {
            Raise(() => VpnConnectionStatusChanged?.Invoke(this, previous, current));
            RaisePropertyChanged(nameof(IsConnected));
            RaisePropertyChanged(nameof(IsConnecting));
            RaisePropertyChanged(nameof(IsDisconnecting));
            RaisePropertyChanged(nameof(IsDisconnected));
        }

        private void RaiseQuantumEncryptionStatus(OperationStatus status, Exception exception)
        {
            Raise(() => QuantumEncryptionStatusChanged?.Invoke(this, status, exception));
        }

        /// <summary>
        /// What a connect settled on: the configuration, the exit server and, for a double hop, the entry server.
        /// </summary>
        private sealed class TunnelPlan
        {
            public TunnelPlan(ConnectionConfiguration configuration, ServerProxy entry, ServerProxy exit)
            {
                Configuration = configuration;
                Entry = entry;
                Exit = exit;
            }

            public ConnectionConfiguration Configuration { get; }

            public ServerProxy Entry { get; }

            public ServerProxy Exit { get; }

            public bool UsesPqc => Configuration is WireGuardConnectionConfiguration { UsePqc: true };

            public StandInConnectionInfo ToConnectionInfo()
            {
                return new StandInConnectionInfo
                {
                    LocationComponent = Exit,
                    RoutingMode = Entry == null ? VpnRoutingMode.SingleHop : VpnRoutingMode.DoubleHop,
                    DoubleHop = Entry == null ? null : new DoubleHopInfo { EntryLocation = Entry, ExitLocation = Exit },
                    Protocol = Configuration.ConnectionType,
                    QuantumEncryption = UsesPqc ? new QuantumEncryptionInfo() : null
                };
            }
        }
    }
}
