/*
 * Keeps the state behind the location picker and the connection panel, and keeps it in step with
 * events raised by the VPN SDK and with the app settings. When a location refresh completes, it
 * rebuilds the country, city and filtered lists. It then restores the saved destination and
 * rebuilds favorites and the three-entry suggestion list. Connection status changes persist the
 * last connection, start polling for the tunnel interface and feed per-second byte deltas into the
 * bandwidth graph collections. Authentication changes drive dedicated IP tab visibility and a
 * per-login cached dedicated IP count. Most state changes also push status text to the narrator
 * for screen-reader users.
 */
using MELVINIX.Assets;
using MELVINIX.Telemetry.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using UILib.Extensions;
using UILib.Utils;
using VpnSDK;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Extensions;
using VpnSDK.Interfaces;
using VpnSDK.Common.Enums;
using CyviNor.Events;
using CyviNor.Model;
using CyviNor.Services;
using CyviNor.Settings;
using CyviNor.Utilities;
using CyviNor.Extensions;
using Microsoft.Extensions.Logging;
using MELVINIX.Telemetry.Enums;
using System.Security.Principal;
using Microsoft.Extensions.Logging.Abstractions;
using System.Windows.Threading;
using Timer = System.Timers.Timer;
using VpnSDK.Private.API;
using System.Windows;

namespace CyviNor.ViewModels.Services
{
    /// <summary>
    /// Single shared view-model service; views bind to its collections and properties. Most updates
    /// arrive through the SDK event handlers subscribed in the constructor rather than through
    /// direct calls.
    /// </summary>
    public class LocationService : BindableBase
    {
        /// <summary>
        /// Divisor applied to raw byte counters before display: 250,000 bytes becomes 250.
        /// </summary>
        private const double SpeedNormalizationConstant = 1000;
        /// <summary>
        /// Delay in milliseconds the Search setter waits after the last keystroke before filtering,
        /// so typing "lon" quickly filters once rather than three times.
        /// </summary>
        private const int SearchStartDelay = 250;
        /// <summary>
        /// Upper bound on SuggestedLocations, including the Fastest Available entry.
        /// </summary>
        private const int MaxRecentConnections = 3;
        /// <summary>
        /// Compared case-insensitively with SDK.User.SignupSource to decide whether the dedicated
        /// IP tab is shown.
        /// </summary>
        private const string WebSignupSource = "web";

        private readonly ITelemetryService _telemetryService;
        private readonly AppSettingsManager _appSettingsManager;
        private readonly NarratorService _narratorService;
        /// <summary>
        /// Minimum gap between manual server refreshes: 5 minutes, which is 300,000 ms.
        /// </summary>
        private readonly int _allowedRefreshServerUpdatePeriod = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;

        private DelegateCommand<ILocationComponent> _toggleCmd;
        private DelegateCommand _refreshServersCmd;
        private ILocationComponent _currentNetworkDestination;

        private string _search;
        /// <summary>
        /// Restarted on every Search change, so only the last edit within SearchStartDelay triggers
        /// SearchAction_Tick.
        /// </summary>
        private readonly DebounceDispatcher _debounceSearchTimer = new DebounceDispatcher();
        /// <summary>
        /// Fires once the refresh cool-down has passed, so the refresh command re-evaluates
        /// CanExecute without user interaction.
        /// </summary>
        private readonly DebounceDispatcher _debounceRefreshTimer = new DebounceDispatcher();
        private bool _isRefreshing;
        private NetworkGeolocation _currentLocation;
        private DateTime _connectionStartTime;
        private IDisposable _getVpnInterfaceDisposable;
        private IDisposable _bandwidthMonitorDisposable;
        /// <summary>
        /// Cumulative received and sent counts after division by SpeedNormalizationConstant; reset
        /// to 0 whenever the connection leaves Connected.
        /// </summary>
        private double? _dataUp = 0, _dataDown = 0;
        private NetworkConnectionType? _protocol;
        private double _maxLoadValue = 0.0;
        /// <summary>
        /// MinValue makes the elapsed time huge, so the first manual refresh is always allowed.
        /// </summary>
        private DateTime _lastRefresh = DateTime.MinValue;
        /// <summary>
        /// MinValue serves as the "not connected" marker for TimeConnected and is restored on
        /// disconnect.
        /// </summary>
        private TimeSpan _timeConnected = TimeSpan.MinValue;
        private string _serverInfo = MELVINIX.Assets.Strings.NotConnected;
        /// <summary>
        /// Set when a manual refresh throws, which lifts the cool-down at once so the user can
        /// retry.
        /// </summary>
        private bool _timerCanceled = false;
        private readonly ILogger _logger;
        private ConnectionStatus _currentConnectionStatus;
        private AppSettings _appSettings;
        private bool _isFastestAvailable;
        private string _preConnectServerInfo;
        private bool _isDedicatedIpTabVisible;
        private AuthenticationStatus _lastAuthenticationStatus;
        /// <summary>
        /// Holds a boxed int or null. It is typed as object because Volatile.Read and
        /// Volatile.Write need a reference type. Null means the count for the current login is not
        /// known yet.
        /// </summary>
        private object _dedicatedIpCount;
        /// <summary>
        /// Incremented on every authentication change; a background count stores its result only if
        /// this value is unchanged when it finishes.
        /// </summary>
        private int _dedicatedIpLoginGeneration;
        /// <summary>
        /// The in-flight dedicated IP refresh, shared by concurrent callers through
        /// RefreshDedicatedIpAsync.
        /// </summary>
        private Task _dedicatedIpRefreshTask;
        private readonly object _dedicatedIpRefreshLock = new();
        /// <summary>
        /// Taken from the SDK configuration and passed to each VpnLocation; it may be null if the
        /// SDK has no configuration.
        /// </summary>
        private SynchronizationContext _synchronizationContext;
        private ServerFeature _currentServerFeatureFilter;


        public ConcurrentSmartCollection<ICountry> Countries { get; } = new();
        public ConcurrentSmartCollection<ICity> Cities { get; } = new();

        /// <summary>
        /// Fastest Available entry wrapped as a single-hop destination. Its Id is the marker used
        /// throughout to recognise "no specific location" in suggestions and selection.
        /// </summary>
        public ILocationComponent BestAvailableCountry { get; private set; } = new BestAvailableCountry().ToSingleHopDestination();
        public ConcurrentSmartCollection<VpnLocation> FilteredItems { get; private set; } = new();
        public ConcurrentSmartCollection<ILocationComponent> SuggestedLocations { get; private set; } = new();

        public ConcurrentSmartCollection<long> DownloadValues { get; } = new();
        public ConcurrentSmartCollection<long> UploadValues { get; } = new();
        /// <summary>
        /// Capacity of the bandwidth graph: AddValues drops the oldest sample once 31 are held.
        /// </summary>
        public int MaxPoints { get; } = 31;

        /// <summary>
        /// Guards every dependency, subscribes to the SDK events that drive this class, and mirrors
        /// the persisted protocol into Protocol. Listeners attached here stay for the life of the
        /// SDK and the settings objects.
        /// </summary>
        public LocationService(ISDKInternal sdk,
            AppSettingsManager settingsManager,
            IEventAggregator eventAggregator,
            ILoggerProvider loggerProvider, NarratorService narratorService,
            ITelemetryService telemetryService)
        {
            Guard.Requires.NotNull(sdk, nameof(sdk));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
            Guard.Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(narratorService, nameof(narratorService));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));

            _narratorService = narratorService;
            _logger = loggerProvider.CreateLogger("LocationService");

            _telemetryService = telemetryService;

            #region SDK Events and Variable Assignment

            SDK = sdk;

            SDK.AuthenticationStatusChanged += SDK_AuthenticationStatusChanged;
            SDK.LocationsRefreshStatusChanged += SDK_LocationsRefreshStatusChanged;
            SDK.UserLocationStatusChanged += SDK_UserLocationStatusChanged;
            SDK.VpnConnectionStatusChanged += SDK_VpnConnectionStatusChanged;
            SDK.DedicatedIpServerLocationsRefreshStatusChanged += SDK_DedicatedIpServerLocationsRefreshStatusChanged;
            SDK.DedicatedIpRevoked += SDK_DedicatedIpRevoked;
            SDK.PropertyChanged += SDK_PropertyChanged;

            // Read once at construction; later configuration changes are not picked up.
            _synchronizationContext = SDK.GetCurrentConfiguration()?.SynchronizationContext;

            _appSettingsManager = settingsManager;
            _appSettings = _appSettingsManager.Settings;
            _protocol = _appSettings.Vpn.ConnectionProtocol;
            // Keeps Protocol in step with the saved protocol while disconnected; while connected
            // the bandwidth loop overwrites it with the active protocol.
            _appSettings.Vpn.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(AppSettings.Vpn.ConnectionProtocol))
                    Protocol = _appSettings.Vpn.ConnectionProtocol;
            };

            EventAggregator = eventAggregator;

            #endregion

            settingsManager.Settings.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(AppSettings.Theme))
                {
                    // A theme change resets the filtered list so item templates re-render with the
                    // new resources.
                    FilteredItems.Reset();
                }
                if (e.PropertyName == nameof(AppSettings.Culture))
                {
                    // Strings built from localized resources are re-raised or rebuilt so bindings
                    // pick up the new culture.
                    RaisePropertyChanged(nameof(CurrentNetworkDestination));
                    //We need to update these TimeConnected and ServerInfo values so that they contain the updated locale
                    if (!SDK.IsConnected)
                    {
                        RaisePropertyChanged(nameof(TimeConnected));
                        ServerInfo = MELVINIX.Assets.Strings.NotConnected;
                    }
                    SetConnectNarrationText();
                }
            };
        }

        /// <summary>
        /// Selected destination, which may be single-hop, double-hop or Fastest Available.
        /// </summary>
        public ILocationComponent CurrentNetworkDestination
        {
            get => _currentNetworkDestination;
            set
            {
                // Runs before the field changes so the outgoing destination can be saved as a
                // suggestion. Re-selecting an entry with the same Id adds nothing.
                if (CurrentNetworkDestination is not null && value is not null && CurrentNetworkDestination.Id != value.Id)
                    AddNewSuggestedConnection(CurrentNetworkDestination, value);
                SetProperty(ref _currentNetworkDestination, value);
                // The dependent properties are computed from the destination, so each is raised by
                // hand after the change.
                RaisePropertyChanged(nameof(IsCurrentNetworkDestinationCountryOrCity));
                RaisePropertyChanged(nameof(IsCurrentNetworkDestinationDedicatedIp));
                SetConnectNarrationText();
                RaisePropertyChanged(nameof(CurrentDestination));

            }
        }

        /// <summary>
        /// True for a concrete country or city. It is false for Fastest Available, for server
        /// destinations and for double-hop destinations.
        /// </summary>
        public bool IsCurrentNetworkDestinationCountryOrCity =>
            CurrentNetworkDestination is not null && CurrentNetworkDestination.Id != BestAvailableCountry.Id &&
            CurrentNetworkDestination is SingleHopDestination { Location: ICity or ICountry };

        /// <summary>
        /// True only while connected to a server that has a dedicated IP address;
        /// CurrentConnectionStatus raises it on change because the value depends on it.
        /// </summary>
        public bool IsCurrentNetworkDestinationDedicatedIp =>
            CurrentConnectionStatus == ConnectionStatus.Connected && CurrentNetworkDestination is not null &&
            CurrentNetworkDestination.Id != BestAvailableCountry.Id &&
            CurrentNetworkDestination is SingleHopDestination { Location: IServer server } &&
            !string.IsNullOrEmpty(server.DedicatedIpAddress);

        /// <summary>
        /// Looks the destination's Id up among the filtered cities, so it is null when the
        /// destination is not a visible city.
        /// </summary>
        public VpnLocation CurrentDestination =>
            FilteredItems.FirstOrDefault(location => location.City.Id == CurrentNetworkDestination.Id);

        public bool IsDedicatedIpTabVisible
        {
            get => _isDedicatedIpTabVisible;
            private set => SetProperty(ref _isDedicatedIpTabVisible, value);
        }

        /// <summary>
        /// Cached dedicated IP count. Null until the first successful count of this login session.
        /// </summary>
        public int? DedicatedIpCountIfKnown => Volatile.Read(ref _dedicatedIpCount) as int?;

        public bool IsFastestAvailable
        {
            get => _isFastestAvailable;
            set => SetProperty(ref _isFastestAvailable, value);
        }

        public string ServerInfo
        {
            get => _serverInfo;
            set => SetProperty(ref _serverInfo, value);
        }

        public string PreConnectServerInfo
        {
            get => _preConnectServerInfo;
            set => SetProperty(ref _preConnectServerInfo, value);
        }

        public NetworkConnectionType? Protocol
        {
            get => _protocol;
            set => SetProperty(ref _protocol, value);
        }

        public double? DataUp
        {
            get => _dataUp;
            set => SetProperty(ref _dataUp, value);
        }

        public double? DataDown
        {
            get => _dataDown;
            set => SetProperty(ref _dataDown, value);
        }

        public TimeSpan TimeConnected
        {
            get => _timeConnected;
            set => SetProperty(ref _timeConnected, value);
        }

        public ISDKInternal SDK { get; set; }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set => SetProperty(ref _isRefreshing, value);
        }

        /// <summary>
        /// Setting this only stores the text; filtering happens in SearchAction_Tick after the
        /// debounce delay.
        /// </summary>
        public string Search
        {
            get => _search;
            set
            {
                SetProperty(ref _search, value);
                _debounceSearchTimer.Debounce(SearchStartDelay, p => SearchAction_Tick());
            }
        }

        public AppSettings AppSettings
        {
            get => _appSettings;
            set => SetProperty(ref _appSettings, value);
        }

        public ServerFeature CurrentServerFeatureFilter
        {
            get => _currentServerFeatureFilter;
            // Unlike Search, a feature filter change re-filters at once, and only when the value
            // actually changed.
            set
            {
                if (SetProperty(ref _currentServerFeatureFilter, value))
                    SearchAction_Tick();
            }
        }

        /// <summary>
        /// Manual server refresh. The cool-down starts when the command runs, not when the refresh
        /// succeeds.
        /// </summary>
        public DelegateCommand RefreshServersCommand => _refreshServersCmd ??= new(async () =>
        {
            // Starts the 5-minute window, so CanRefreshServers turns false immediately.
            _lastRefresh = DateTime.Now;

            _timerCanceled = false;
            // Fires 301,000 ms later, one second after the window ends, so CanExecute is
            // re-queried once the elapsed-time check can pass.
            _debounceRefreshTimer.Debounce(_allowedRefreshServerUpdatePeriod + 1000, p =>
            {
                _refreshServersCmd.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(CanRefreshServers));
            });

            // Disables the command in the UI before the await.
            _refreshServersCmd.RaiseCanExecuteChanged();
            try
            {
                await SDK.RefreshServerInfo();
            }
            catch
            {
                // On failure the pending timer is cancelled and _timerCanceled re-enables the
                // command without waiting 5 minutes.
                _timerCanceled = true;
                _debounceRefreshTimer.Cancel();
                _refreshServersCmd.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(CanRefreshServers));
                IsRefreshing = false;
            }


            // Runs whether or not the refresh threw, and announces the refreshed state plus the
            // current result count.
            NarrateSearchResult(true);
            _telemetryService.RecordEvent("Manual Server Refresh");
        }, () => CanRefreshServers);

        /// <summary>
        /// Example: a refresh at t=0 allows the next at t=300,000 ms or later. At t=299,000 it
        /// returns false unless the last attempt failed.
        /// </summary>
        public bool CanRefreshServers =>
            _timerCanceled || DateTime.Now.Subtract(_lastRefresh).TotalMilliseconds >= _allowedRefreshServerUpdatePeriod;

        public DelegateCommand<ILocationComponent> ToggleFavoritesCmd => _toggleCmd ??=
            new DelegateCommand<ILocationComponent>(location => ToggleFavorites(location));

        public NetworkGeolocation CurrentLocation
        {
            get => _currentLocation;
            set => SetProperty(ref _currentLocation, value);
        }

        /// <summary>
        /// Upper value of the bandwidth graph scale. It always raises PropertyChanged, even when
        /// the value is unchanged.
        /// </summary>
        public double MaxLoadValue
        {
            get => _maxLoadValue;
            set
            {
                _maxLoadValue = value;
                RaisePropertyChanged(nameof(MaxLoadValue));
            }
        }

        public ConnectionStatus CurrentConnectionStatus
        {
            get => _currentConnectionStatus;
            // Also notifies the dedicated IP property, whose result depends on this status.
            set
            {
                SetProperty(ref _currentConnectionStatus, value);
                RaisePropertyChanged(nameof(IsCurrentNetworkDestinationDedicatedIp));
            }
        }


        private IEventAggregator EventAggregator { get; }

        /// <summary>
        /// Adds or removes the location's Id in the saved favorites, saves, then narrates the
        /// result. Null input and server entries are ignored, so only countries and cities can be
        /// favorites.
        /// </summary>
        public void ToggleFavorites(ILocationComponent location)
        {
            bool isSelected = false;
            if (location is null)
                return;
            if (location is IServer)
                return;

            if (!_appSettings.Vpn.FavoriteLocations.Contains(location.Id))
            {
                _appSettings.Vpn.FavoriteLocations.Add(location.Id);
                isSelected = true;
            }
            else
            {
                _appSettings.Vpn.FavoriteLocations.Remove(location.Id);

            }
            _appSettingsManager.Save();
            NarrateOnFavoriteToggle(isSelected, location);
        }

        /// <summary>
        /// Updates the recent-connection list when the user switches from location to newLocation,
        /// then persists it. Example: [Fastest, B, D], switching A to C: remove Fastest gives [B,
        /// D], insert A gives [A, B, D], re-add Fastest gives [Fastest, A, B, D], and trimming the
        /// last gives [Fastest, A, B].
        /// </summary>
        public void AddNewSuggestedConnection(ILocationComponent location, ILocationComponent newLocation)
        {
            // Records whether the outgoing destination was chosen as the fastest location, so its
            // suggestion entry can show that.
            if (location is SingleHopDestination optimalLocation)
                optimalLocation.IsOptimalLocation = IsFastestAvailable;

            // Remove "Fastest Available" and the connection location if they exist already
            ILocationComponent existingBestAvailableCountry = SuggestedLocations
                .FirstOrDefault(loc => loc.Id == BestAvailableCountry.Id);
            // Fastest Available is taken out so it can be re-inserted at the front below.
            if (existingBestAvailableCountry is not null)
                SuggestedLocations.Remove(existingBestAvailableCountry);

            ILocationComponent existingNewLocation = SuggestedLocations.FirstOrDefault(loc => loc.Id == newLocation.Id);
            // The destination being switched to is removed, since it becomes the current selection
            // rather than a suggestion.
            if (existingNewLocation is not null)
                SuggestedLocations.Remove(existingNewLocation);

            if (location is not null)
                SuggestedLocations.Insert(0, location);
            // Fastest Available is offered only when the user is not switching to it.
            if (newLocation.Id != BestAvailableCountry.Id)
                if (!SuggestedLocations.Any(loc => loc.Id == BestAvailableCountry.Id))
                    SuggestedLocations.Insert(0, BestAvailableCountry);

            // Removes a single trailing entry, which is enough when one item was added to a full
            // list.
            if (SuggestedLocations.Count > MaxRecentConnections)
                SuggestedLocations.RemoveAt(SuggestedLocations.Count - 1);

            RaisePropertyChanged(nameof(SuggestedLocations));

            // Only real location ids are persisted; the Fastest Available entry is rebuilt from
            // BestAvailableCountry when the list is loaded.
            _appSettings.Vpn.SuggestedLocations.Clear();
            foreach (ILocationComponent suggestedLocation in SuggestedLocations)
            {
                if (suggestedLocation == BestAvailableCountry)
                    continue; // Skip Fastest Available since it's not a real country ID

                _appSettings.Vpn.SuggestedLocations.Add(suggestedLocation.Id);
            }
            _appSettingsManager.Save();
        }

        /// <summary>
        /// Coalesces callers: while a refresh is running, every caller gets the same task. A new
        /// refresh starts only after the previous one completes, whether it succeeded or failed.
        /// </summary>
        public Task RefreshDedicatedIpAsync()
        {
            lock (_dedicatedIpRefreshLock)
            {
                if (_dedicatedIpRefreshTask is null || _dedicatedIpRefreshTask.IsCompleted)
                    _dedicatedIpRefreshTask = RefreshDedicatedIpCoreAsync();

                return _dedicatedIpRefreshTask;
            }
        }

        /// <summary>
        /// Does the dedicated IP server refresh. Exceptions propagate to every awaiter of the
        /// shared task.
        /// </summary>
        private async Task RefreshDedicatedIpCoreAsync()
        {
            // Skips the call when the user is known to have no dedicated IPs. A null User compares
            // as not equal to 0, so the refresh still runs.
            if (SDK.User?.DedicatedIpsCount == 0)
                return;

            try
            {
                await SDK.RefreshDedicatedIpServerLocations();
            }
            catch (Exception ex) when (ex is not APIException { ErrorType: ApiErrorType.NoResults })
            {
                APIException apiException = ex as APIException;
                string errorType = apiException is not null ? apiException.ErrorType.ToString() : ex.GetType().Name;
                _telemetryService.RecordEvent("Dedicated IP Refresh Failed",
                    new[]
                    {
                        new KeyValuePair<string, string>("error_type", errorType)
                    },
                    telemetryLevel: TelemetryLevel.Error);
                throw;
            }
        }

        /// <summary>
        /// Feature filter step of SearchAction_Tick. It keeps only cities. With a filter set, it
        /// keeps only cities whose Features contain every flag in it.
        /// </summary>
        private bool FilterByFeature(ILocationComponent x)
        {
            if (x is IBestAvailableLocationComponent)
                return false;
            if (x is not ICity city)
                return false;

            if (CurrentServerFeatureFilter is not ServerFeature.None)
                return city.Features.HasFlag(CurrentServerFeatureFilter);

            return true;
        }

        /// <summary>
        /// Text filter step of SearchAction_Tick. An empty search matches everything except Fastest
        /// Available.
        /// </summary>
        private bool Filter(ILocationComponent x, string searchText)
        {
            if (x is IBestAvailableLocationComponent)
                return false;
            if (string.IsNullOrEmpty(searchText))
                return true;

            // A composite matches when any non-null child's name starts with the text, ignoring
            // case, so searching a server prefix keeps its city.
            if (x is ILocationComposite composite &&
                composite.Children.Where(y => y is not null).Any(y => y.Name?.StartsWith(searchText, StringComparison.OrdinalIgnoreCase) == true))
            {
                return true;
            }

            // Otherwise it is a substring match, ignoring case, on the Id, city, country, name or
            // country code.
            return x.Id.CaseInsensitiveContains(searchText, StringComparison.CurrentCultureIgnoreCase) ||
                   x.CityName.CaseInsensitiveContains(searchText, StringComparison.CurrentCultureIgnoreCase) ||
                   x.CountryName.CaseInsensitiveContains(searchText, StringComparison.CurrentCultureIgnoreCase) ||
                   x.Name.CaseInsensitiveContains(searchText, StringComparison.CurrentCultureIgnoreCase) ||
                   x.CountryCode.CaseInsensitiveContains(searchText, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Handles the SDK's location list refresh. It rebuilds everything derived from the server
        /// list once the refresh completes.
        /// </summary>
        void SDK_LocationsRefreshStatusChanged(object sender, RefreshLocationListStatus status)
        {
            // True only while InProgress; completion and failure both clear it.
            IsRefreshing = status is RefreshLocationListStatus.InProgress;
            if (status is RefreshLocationListStatus.RefreshCompleted)
            {
                List<ICountry> countries = [];
                List<ICity> cities = [];

                //Initialize Locations
                if (SDK.VpnNetworks.Count > 0 && SDK.VpnNetworks[0] is ILocationComposite locationsNetwork)
                {
                    // Restores the saved selection against the new tree before the lists are
                    // rebuilt.
                    SetCurrentNetworkDestination(locationsNetwork);

                    // Lets subscribers update their OpenVPN port choices from the refreshed
                    // network.
                    EventAggregator.GetEvent<RefreshAvailablePorts>().Publish(locationsNetwork.OpenVpnPorts);

                    // Countries and cities are sorted by display name before the bound collections
                    // are replaced in a single repopulate.
                    countries = [.. locationsNetwork.FindAllItemsByType<ICountry>().OrderBy(country => country.Name)];
                    Countries.Repopulate(countries);

                    cities = [.. locationsNetwork.FindAllItemsByType<ICity>().OrderBy(city => city.Name)];
                    Cities.Repopulate(cities);
                    // Builds the unfiltered list first; SearchAction_Tick below re-applies the
                    // search text and feature filter.
                    FilteredItems.Repopulate(Cities.Select(context => new VpnLocation(context, CurrentServerFeatureFilter, _synchronizationContext)));
                    RaisePropertyChanged(nameof(CurrentDestination));
                }
                // When connected through Fastest Available, the placeholder is replaced by the
                // server the SDK actually connected to.
                if (IsFastestAvailable && SDK?.ActiveConnectionInformation?.LocationComponent != null && CurrentNetworkDestination != null && CurrentNetworkDestination?.Id == BestAvailableCountry?.Id)
                {
                    CurrentNetworkDestination = SingleHopDestination.Create(SDK?.ActiveConnectionInformation?.LocationComponent);
                }
                else if (CurrentNetworkDestination is null)
                    CurrentNetworkDestination = BestAvailableCountry;

                // Order matters: the filtered list is rebuilt first, GetFavorites then flags the
                // VpnLocation instances it just created, and recents are resolved last against the
                // refreshed Countries and Cities.
                SearchAction_Tick();
                GetFavorites();
                GetRecentConnections();
            }
        }

        /// <summary>
        /// Restores the saved destination. Double hop comes first, then a saved server (dedicated
        /// or regular), then a city, then a country. Ids are compared with case-sensitive ordinal
        /// matching, and any id not found falls back to Fastest Available.
        /// </summary>
        private void SetCurrentNetworkDestination(ILocationComposite locationsNetwork)
        {
            // When double hop is enabled, use the configured entry and exit locations.
            if (_appSettings.Vpn.SelectedRoutingMode is VpnRoutingMode.DoubleHop)
            {
                // Entry and exit are resolved separately, so a missing entry city still keeps a
                // found exit city.
                ILocationComponent entry = locationsNetwork.FindAllItemsByType<ICity>().FirstOrDefault(s => s.Id.Equals(_appSettings.Vpn.DoubleHop.Entry, StringComparison.Ordinal))
                    ?? BestAvailableCountry;
                ILocationComponent exit = locationsNetwork.FindAllItemsByType<ICity>().FirstOrDefault(s => s.Id.Equals(_appSettings.Vpn.DoubleHop.Exit, StringComparison.Ordinal))
                    ?? BestAvailableCountry;

                CurrentNetworkDestination = new DoubleHopDestination { EntryLocation = entry, ExitLocation = exit };
                return;
            }

            ILocationComponent currLocation = null;

            // Check for selected dedicated IP first (only if dedicated IP is enabled)
            if (!string.IsNullOrEmpty(_appSettings.Vpn.SelectedServer))
            {
                // Dedicated IP servers live in a separate SDK list, so the IsDedicatedIp flag
                // picks which list is searched.
                if (_appSettings.Vpn.IsDedicatedIp)
                {
                    currLocation = GetDedicatedIpServers().FirstOrDefault(s => s.Id.Equals(_appSettings.Vpn.SelectedServer, StringComparison.Ordinal))
                                   ?? BestAvailableCountry;
                }
                else
                {
                    currLocation = locationsNetwork.FindAllItemsByType<IServer>().FirstOrDefault(s => s.Id.Equals(_appSettings.Vpn.SelectedServer, StringComparison.Ordinal))
                                   ?? BestAvailableCountry;
                }
            }
            else if (!string.IsNullOrEmpty(_appSettings.Vpn.SelectedCity))
                currLocation = locationsNetwork.FindAllItemsByType<ICity>().FirstOrDefault(s => s.Id.Equals(_appSettings.Vpn.SelectedCity, StringComparison.Ordinal)) ?? BestAvailableCountry;

            else if (!string.IsNullOrEmpty(_appSettings.Vpn.SelectedCountry))
                currLocation = locationsNetwork.FindAllItemsByType<ICountry>().FirstOrDefault(s => s.Id.Equals(_appSettings.Vpn.SelectedCountry, StringComparison.Ordinal)) ?? BestAvailableCountry;

            else
                currLocation = BestAvailableCountry;

            CurrentNetworkDestination = SingleHopDestination.Create(currLocation);
        }

        /// <summary>
        /// Marks filtered items as favorites when their Id or country code matches a saved entry,
        /// ignoring case. Only the first match for each saved entry is flagged.
        /// </summary>
        void GetFavorites()
        {
            if (_appSettings.Vpn.FavoriteLocations is not null)
            {
                foreach (string connection in _appSettings.Vpn.FavoriteLocations)
                {
                    VpnLocation location = FilteredItems.FirstOrDefault(c => c.City is ICity && (c.Id.Equals(connection, StringComparison.OrdinalIgnoreCase) ||
                        c.CountryCode.Equals(connection, StringComparison.OrdinalIgnoreCase)));
                    if (location is not null)
                        location.IsFavorite = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds SuggestedLocations from the saved ids. Example: saved [A, B, C] with current
        /// destination B gives [A, C], then Fastest is prepended for [Fastest, A, C].
        /// </summary>
        private void GetRecentConnections()
        {
            if (_appSettings.Vpn.SuggestedLocations is not null)
            {
                List<ILocationComponent> locations = [];
                foreach (string connection in _appSettings.Vpn.SuggestedLocations)
                {
                    // Find Location for respective suggestedLocation, including dedicated IP servers
                    IEnumerable<ILocationComponent> searchableLocations = Countries
                        .Select(c => (ILocationComponent)c)
                        .Concat(Cities)
                        .Concat(Cities.SelectMany(c => c.Children))
                        .Concat(GetDedicatedIpServers());

                    // The saved string's format decides whether it is resolved as a double-hop
                    // pair or as a single id.
                    ILocationComponent location = DoubleHopDestination.IsValid(connection)
                        ? DoubleHopDestination.GetDestination(connection, searchableLocations)
                        : SingleHopDestination.GetDestination(connection, searchableLocations);

                    // Ids that no longer resolve are dropped silently.
                    if (location is not null &&
                        CurrentNetworkDestination?.Id != location.Id &&
                        BestAvailableCountry.Id != location.Id) //If it is not already selected and not Fastest Available
                    {
                        locations.Add(location);
                    }
                }

                // Reference comparison: Fastest Available is put first unless the current
                // destination is that very instance.
                if (CurrentNetworkDestination != BestAvailableCountry)
                    locations.Insert(0, BestAvailableCountry);

                // Keeps at most three entries, with Fastest Available counted among them.
                SuggestedLocations.Repopulate(locations.Count <= MaxRecentConnections ? locations : locations.Take(MaxRecentConnections));
            }
            RaisePropertyChanged(nameof(SuggestedLocations));
            RaisePropertyChanged(nameof(FilteredItems));
        }

        /// <summary>
        /// Reapplies the search text and feature filter to Cities and rebuilds FilteredItems from
        /// new VpnLocation objects. It then announces the result count.
        /// </summary>
        private void SearchAction_Tick()
        {
            FilteredItems.Repopulate(Cities
                .Where(location => Filter(location, Search) && FilterByFeature(location))
                .Select(context => new VpnLocation(context, CurrentServerFeatureFilter, _synchronizationContext)));

            RaisePropertyChanged(nameof(FilteredItems));
            RaisePropertyChanged(nameof(CurrentDestination));

            NarrateSearchResult();
        }

        private void NarrateSearchResult(bool isServerListRefreshed = false)
        {
            //Search Result
            int numberOfLocationsFound = FilteredItems.Count(location => location.Servers?.Count > 0);
            string searchResult = string.Empty;
            if (numberOfLocationsFound == 0)
                searchResult = MELVINIX.Assets.Strings.NoSearchResultFound;
            else if (numberOfLocationsFound == 1)
                searchResult = MELVINIX.Assets.Strings.OneLocationFound;
            else
                searchResult = string.Format(MELVINIX.Assets.Strings.NumberOfLocationsFound, numberOfLocationsFound);

            // After a manual refresh, the refreshed-notice text is put in front of the count
            // message.
            if (isServerListRefreshed)
                searchResult = $"{MELVINIX.Assets.Strings.ServerListRefreshed} {searchResult}";

            _narratorService.RaiseStatusTextUpdateForNarrator(searchResult);
        }

        private void NarrateOnFavoriteToggle(bool isSelected, ILocationComponent location)
        {
            string statusText = string.Empty;
            if (isSelected)
            {
                statusText = string.Format(MELVINIX.Assets.Strings.AddedToFavoriteList, location.CityName);
            }
            else
            {
                statusText = string.Format(MELVINIX.Assets.Strings.RemovedFromFavoriteList, location.CityName);
            }
            _narratorService.RaiseStatusTextUpdateForNarrator(statusText);
        }

        /// <summary>
        /// Every authentication change starts a new login generation and clears the cached count.
        /// Only a successful authentication starts a background count.
        /// </summary>
        private void SDK_AuthenticationStatusChanged(object sender, AuthenticationStatus authStatus)
        {
            _lastAuthenticationStatus = authStatus;
            UpdateDedicatedIpTabVisibility();
            int generation = Interlocked.Increment(ref _dedicatedIpLoginGeneration);
            Volatile.Write(ref _dedicatedIpCount, null);

            if (authStatus is AuthenticationStatus.Authenticated)
                _ = Task.Run(() => RefreshDedicatedIpCountAsync(generation));
        }

        /// <summary>
        /// Computes the dedicated IP count for the generation it was started for. A NoResults error
        /// means zero; other errors are logged and leave the count unknown.
        /// </summary>
        private async Task RefreshDedicatedIpCountAsync(int generation)
        {
            int dedicatedIpCount;
            try
            {
                await RefreshDedicatedIpAsync();
                dedicatedIpCount = GetDedicatedIpServers().Count();
            }
            catch (APIException ex) when (ex.ErrorType == ApiErrorType.NoResults)
            {
                dedicatedIpCount = 0;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Dedicated IP refresh for telemetry failed.");
                return;
            }

            // The result is dropped if another authentication change happened meanwhile. Example:
            // login starts generation 1, a logout moves it to 2, and the finished generation-1
            // count is then discarded.
            if (Volatile.Read(ref _dedicatedIpLoginGeneration) == generation)
                Volatile.Write(ref _dedicatedIpCount, dedicatedIpCount);
        }

        /// <summary>
        /// Updates the cached count from the list the SDK already holds; failures are only logged.
        /// </summary>
        private void UpdateDedicatedIpCountFromList()
        {
            try
            {
                Volatile.Write(ref _dedicatedIpCount, GetDedicatedIpServers().Count());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read dedicated IP list for telemetry.");
            }
        }

        /// <summary>
        /// The user payload can arrive after authentication, so tab visibility is checked again
        /// whenever User changes.
        /// </summary>
        private void SDK_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ISDKBase.User))
                UpdateDedicatedIpTabVisibility();
        }

        /// <summary>
        /// The tab shows only when authenticated and SignupSource equals WebSignupSource, ignoring
        /// case. A missing user or source hides it.
        /// </summary>
        private void UpdateDedicatedIpTabVisibility()
        {
            bool authenticated = _lastAuthenticationStatus is AuthenticationStatus.Authenticated;
            if (authenticated && string.IsNullOrEmpty(SDK.User?.SignupSource))
                _logger.LogDebug("Dedicated IP tab visibility evaluated while authenticated but SDK.User/SignupSource is null; hiding the tab until the user payload arrives.");

            IsDedicatedIpTabVisible = authenticated &&
                string.Equals(SDK.User?.SignupSource, WebSignupSource, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Handles dedicated IP list refreshes. Exceptions are logged rather than rethrown from
        /// this SDK event.
        /// </summary>
        private void SDK_DedicatedIpServerLocationsRefreshStatusChanged(object sender, RefreshLocationListStatus args)
        {
            try
            {
                // Nothing is done until the refresh finishes, successfully or not.
                if (args is RefreshLocationListStatus.InProgress)
                    return;

                if (args is RefreshLocationListStatus.RefreshCompleted &&
                    _lastAuthenticationStatus is AuthenticationStatus.Authenticated)
                    UpdateDedicatedIpCountFromList();

                // Recents include dedicated IP servers, so they are re-resolved against the new
                // list.
                GetRecentConnections();

                // Re-select selected dedicated IP if authenticated and not connected
                if (CurrentConnectionStatus != ConnectionStatus.Connected &&
                    _lastAuthenticationStatus is AuthenticationStatus.Authenticated)
                {
                    // Only a completed refresh may forget a missing server; after a failed refresh
                    // the saved selection is kept and only the destination falls back.
                    ReselectDedicatedIpDestination(forgetMissingServer: args is RefreshLocationListStatus.RefreshCompleted);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling dedicated IP refresh status change.");
            }
        }

        private void SDK_DedicatedIpRevoked(object sender, string args)
        {
            try
            {
                // A revoked IP is expected to be gone from the list, so a missing selection is
                // always forgotten here.
                ReselectDedicatedIpDestination(forgetMissingServer: true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reselecting destination after dedicated IP revocation.");
            }
        }

        /// <summary>
        /// If the current selection is a dedicated IP server, re-locate it in the refreshed list by id.
        /// Falls back to best available when the selected server is gone.
        /// </summary>
        private void ReselectDedicatedIpDestination(bool forgetMissingServer)
        {
            // Does nothing unless the saved selection is a dedicated IP.
            if (!_appSettings.Vpn.IsDedicatedIp)
                return;

            ILocationComponent selectedServer = GetDedicatedIpServers()
                .FirstOrDefault(s => s.Id.Equals(_appSettings.Vpn.SelectedServer, StringComparison.Ordinal));

            // Clears and saves the dedicated IP selection so SetCurrentNetworkDestination will not
            // look for it again.
            if (selectedServer is null && forgetMissingServer)
            {
                _appSettings.Vpn.IsDedicatedIp = false;
                _appSettings.Vpn.SelectedServer = null;
                _appSettingsManager.Save();
            }

            ILocationComponent currLocation = selectedServer ?? BestAvailableCountry;
            CurrentNetworkDestination = SingleHopDestination.Create(currLocation);
        }

        /// <summary>
        /// Flattens all servers under the SDK's dedicated IP networks. A null list gives an empty
        /// sequence, because the whole ?. chain becomes null.
        /// </summary>
        private IEnumerable<IServer> GetDedicatedIpServers()
             => SDK.DedicatedIpServerLocations
                ?.OfType<ILocationComposite>()
                .SelectMany(n => n.FindAllItemsByType<IServer>())
                ?? Enumerable.Empty<IServer>();

        /// <summary>
        /// Handles VPN connection status changes. The status is stored first so dependent
        /// properties see it while each case runs.
        /// </summary>
        void SDK_VpnConnectionStatusChanged(object sender, ConnectionStatus previous, ConnectionStatus current)
        {
            CurrentConnectionStatus = current;
            switch (current)
            {
                case ConnectionStatus.Connected:
                    // A new connection starts with an empty graph.
                    DownloadValues.Clear();
                    UploadValues.Clear();
                    try
                    {
                        if (SDK.ActiveConnectionInformation is not null)
                        {
                            // Saves where the connection actually went, including the double-hop
                            // pair. Errors here are logged and recorded to telemetry but do not
                            // stop monitoring from starting.
                            _appSettings.Vpn.LastConnectedCountry = SDK.ActiveConnectionInformation.LocationComponent.CountryCode;
                            _appSettings.Vpn.LastConnectedCity = SDK.ActiveConnectionInformation.LocationComponent.CityCode;
                            _appSettings.Vpn.LastConnectedServer = SDK.ActiveConnectionInformation.LocationComponent.Id;
                            _appSettings.Vpn.LastConnectedRoutingMode = SDK.ActiveConnectionInformation.RoutingMode;
                            if (SDK.ActiveConnectionInformation.RoutingMode is VpnRoutingMode.DoubleHop)
                            {
                                _appSettings.Vpn.DoubleHop.Entry = SDK.ActiveConnectionInformation.DoubleHop?.EntryLocation?.Id ?? string.Empty;
                                _appSettings.Vpn.DoubleHop.Exit = SDK.ActiveConnectionInformation.DoubleHop?.ExitLocation?.Id ?? string.Empty;
                            }
                            _appSettingsManager.Save();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, ex.Message);
                        _telemetryService.RecordException(ex);
                    }
                    // Reference point for TimeConnected, which the bandwidth loop recomputes every
                    // second.
                    _connectionStartTime = DateTime.Now;

                    // The driver descriptions are passed to the interface lookup below; empty ones
                    // are only logged.
                    var tapDriverDescription = ((ISDK)sender)?.TapDriverDescription;
                    if (string.IsNullOrWhiteSpace(tapDriverDescription))
                    {
                        _logger.LogWarning("Tap device description is empty");
                    }

                    var dcoDriverDescription = ((ISDK)sender)?.DcoDriverDescription;
                    if (string.IsNullOrWhiteSpace(dcoDriverDescription))
                    {
                        _logger.LogWarning("DCO device description is empty");
                    }

                    //Other connection information
                    _getVpnInterfaceDisposable = Observable
                        .Interval(TimeSpan.FromMilliseconds(100))
                        .TakeWhile(x => ((ISDK)sender)?.IsConnected ?? false)
                        .Select(x => NetworkInterfaceExtensions.GetVpnInterface(MELVINIX.Assets.Strings.ApplicationName, "WinTUN", "Wireguard", tapDriverDescription, dcoDriverDescription, MELVINIX.Assets.Strings.ApplicationName))
                        .Where(x => x is not null)
                        .Take(1)
                        .Subscribe(networkInterface =>
                        {
                            // Samples cumulative usage every second. Buffer(2, 1) yields
                            // overlapping pairs, where x[0] is the previous sample and x[1] the
                            // latest.
                            _bandwidthMonitorDisposable = networkInterface.ObserveDataUsageFromStart(TimeSpan.FromSeconds(1), Scheduler.Default)
                                .Where(x => x is not null)
                                .Buffer(2, 1)
                                .SubscribeOn(new DispatcherSynchronizationContext(Application.Current.Dispatcher))
                                .Subscribe(x =>
                                {
                                    // Bound properties and collections are updated on the display
                                    // thread.
                                    UIHelper.RunOnDisplayThread(() =>
                                    {
                                        try
                                        {
                                            if (SDK.ActiveConnectionInformation is not null)
                                            {
                                                ServerInfo = SDK.ActiveConnectionInformation.LocationComponent.Id;
                                                Protocol = SDK.ActiveConnectionInformation.Protocol;
                                            }

                                            TimeConnected = DateTime.Now - _connectionStartTime;
                                            // Example: Received going from 5,000,000 to 5,250,000
                                            // shows DataDown as 5,250 and passes a 250,000-byte
                                            // delta to AddValues.
                                            DataDown = Math.Max(0, x[1].Received / SpeedNormalizationConstant);
                                            DataUp = Math.Max(0, x[1].Sent / SpeedNormalizationConstant);
                                            AddValues(x[1].Received - x[0].Received, x[1].Sent - x[0].Sent);

                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "Failed to update BandwidthGraph values.");
                                        }

                                    });
                                });
                        });
                    break;

                case ConnectionStatus.Disconnected:
                    // Disposing both subscriptions stops the interface polling and the sampling
                    // loop.
                    _getVpnInterfaceDisposable?.Dispose();
                    _bandwidthMonitorDisposable?.Dispose();
                    // Resets every connection statistic to its not-connected value and the graph
                    // scale to 1.
                    _connectionStartTime = DateTime.MaxValue;
                    TimeConnected = TimeSpan.MinValue;
                    DataDown = 0;
                    DataUp = 0;
                    ServerInfo = MELVINIX.Assets.Strings.NotConnected;
                    Protocol = _appSettings.Vpn.ConnectionProtocol;
                    DownloadValues.Clear();
                    UploadValues.Clear();
                    MaxLoadValue = 1;
                    _narratorService.RaiseStatusTextUpdateForNarrator(MELVINIX.Assets.Strings.Disconnected);
                    break;

                case ConnectionStatus.Connecting:
                    string connectionNarrationText = MELVINIX.Assets.Strings.Connecting;
                    // Picks the narration for the destination type; anything else keeps the
                    // generic connecting text.
                    switch (CurrentNetworkDestination)
                    {
                        case IBestAvailableLocationComponent:
                            connectionNarrationText = MELVINIX.Assets.Strings.NarratorFastestAvailableConnectingStatus;
                            break;
                        case ICountry or ICity:
                            connectionNarrationText = string.Format(MELVINIX.Assets.Strings.NarratorConnectingStatus,
                                CurrentNetworkDestination?.CityName, CurrentNetworkDestination?.CountryName);
                            break;
                        case IServer:
                            connectionNarrationText = string.Format(MELVINIX.Assets.Strings.NarratorServerConnectingStatus,
                                CurrentNetworkDestination.Id, CurrentNetworkDestination?.CityName, CurrentNetworkDestination?.CountryName);
                            break;
                    }

                    _narratorService.RaiseStatusTextUpdateForNarrator(connectionNarrationText);
                    break;
                case ConnectionStatus.Disconnecting:
                    _narratorService.RaiseStatusTextUpdateForNarrator(MELVINIX.Assets.Strings.Disconnecting);
                    break;
                // Other states get the same reset as Disconnected, but the subscriptions are not
                // disposed and nothing is narrated.
                default:
                    _connectionStartTime = DateTime.MaxValue;
                    TimeConnected = TimeSpan.MinValue;
                    DataDown = 0;
                    DataUp = 0;
                    ServerInfo = MELVINIX.Assets.Strings.NotConnected;
                    Protocol = _appSettings.Vpn.ConnectionProtocol;
                    DownloadValues.Clear();
                    UploadValues.Clear();
                    MaxLoadValue = 1;
                    break;
            }
        }

        /// <summary>
        /// Adds the given incoming and outgoing values
        /// </summary>
        void AddValues(long incoming, long outgoing)
        {
            // Guard against tunnel adapter counter resets which would otherwise produce
            // absurd huge negative values squashing the bandwidth graph.
            long sanitizedIncoming = Math.Max(0, incoming);
            // Example: a counter dropping from 9,000 to 100 gives -8,900, which is stored as 0.
            long sanitizedOutgoing = Math.Max(0, outgoing);

            // Keeps a sliding window of at most MaxPoints samples by dropping the oldest first.
            if (DownloadValues.Count >= MaxPoints)
                DownloadValues.RemoveAt(0);
            if (UploadValues.Count >= MaxPoints)
                UploadValues.RemoveAt(0);

            // Integer division by 1000: a 250,000-byte delta is stored as 250, and deltas under
            // 1000 become 0.
            DownloadValues.Add(sanitizedIncoming / 1000);
            UploadValues.Add(sanitizedOutgoing / 1000);

            // The graph scale follows the largest value in either series still inside the window.
            MaxLoadValue = Math.Max(DownloadValues.Max(), UploadValues.Max());
        }

        /// <summary>
        /// Handles SDK user location results: a failure clears CurrentLocation and a success stores
        /// it. While connected, a success also announces city, country, protocol, host and IP.
        /// </summary>
        void SDK_UserLocationStatusChanged(object sender, OperationStatus status, NetworkGeolocation args)
        {
            switch (status)
            {
                case OperationStatus.Failed:
                    CurrentLocation = null;
                    break;
                case OperationStatus.Success:
                    CurrentLocation = args;
                    if (SDK.IsConnected)
                    {
                        try
                        {
                            if(args is not null)
                            {
                                // The IP is made speakable by replacing each dot with a localized
                                // delimiter word.
                                var s_ipAddress = args.IPAddress?.ToString()?.Replace(".", MELVINIX.Assets.Strings.IPAddressDelimiterNarration);
                                var hostname = SDK?.ActiveConnectionInformation?.LocationComponent?.Id;
                            string narrationText = (string.Format(MELVINIX.Assets.Strings.CustomConnectedTo, args.City, args.Country, Protocol, hostname, s_ipAddress));
                            _narratorService.RaiseStatusTextUpdateForNarrator(narrationText);
                            }
                            
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, $"Error when creating narration text when user location is changed. City: {args?.City}, Country: {args?.Country}, Protocol: {Protocol} .");
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds the pre-connect text for the selected destination, unwrapping a single-hop
        /// destination to its inner location. Double-hop and other types fall to the default case
        /// and keep the previous text.
        /// </summary>
        private void SetConnectNarrationText()
        {
            switch((CurrentNetworkDestination as SingleHopDestination)?.Location ?? CurrentNetworkDestination)
            {
                case IBestAvailableLocationComponent:
                    PreConnectServerInfo = (string.Format(MELVINIX.Assets.Strings.NarratePreConnectStatus, MELVINIX.Assets.Strings.FastestAvailable));
                    break;
                case ICountry or ICity:
                    PreConnectServerInfo = (string.Format(MELVINIX.Assets.Strings.NarratePreConnectStatus, CurrentNetworkDestination?.CityName + " " + CurrentNetworkDestination?.CountryName));
                    break;
                case IServer:
                    PreConnectServerInfo = (string.Format(MELVINIX.Assets.Strings.NarratePreConnectStatusWithServer, CurrentNetworkDestination.Id, 
                                   CurrentNetworkDestination?.CityName + " " + CurrentNetworkDestination?.CountryName));
                    break;
                default:
                    return;
            }
        }
    }
}
