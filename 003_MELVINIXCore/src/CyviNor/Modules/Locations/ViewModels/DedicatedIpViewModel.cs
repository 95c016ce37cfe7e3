/*
 * Keeps a country-and-city sorted list of dedicated-IP servers taken from the SDK, and lets the
 * user refresh it, connect to the selected server or open the dedicated-IP URL. The constructor
 * subscribes to SDK refresh, authentication and connection events, and PopulateList rebuilds
 * FullList from whatever locations the SDK currently holds. RefreshAsync asks the location service
 * to refetch and then repopulates. Manual refreshes are throttled to one per five minutes through
 * _lastRefresh and a debounce timer, and a failed refresh lifts the throttle so the user can retry
 * at once. ShowEmptyState, ShowErrorState and ShowList are derived from _isRefreshing, _loadFailed
 * and the list count, and are re-raised whenever any of these change.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using MELVINIX.Assets;
using MELVINIX.Common.Helpers;
using CyviNor.Common.Interface;
using CyviNor.Model;
using CyviNor.Services;
using CyviNor.ViewModels.Services;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using UILib.Utils;
using VpnSDK;
using VpnSDK.Enums;
using VpnSDK.Extensions;
using VpnSDK.Interfaces;
using static UILib.Utils.Guard.Requires;

namespace CyviNor.Modules.Locations.ViewModels
{
    public class DedicatedIpViewModel : BindableBase, IFlagProvider
    {
        private readonly ISDKInternal _sdk;
        private readonly FlagsManager _flagsManager;
        private readonly ConnectionService _connectionService;
        private readonly LocationService _locationService;
        private readonly NarratorService _narratorService;
        private readonly ILogger _logger;

        /// <summary>
        /// Five minutes is 300000 ms. It is both the throttle window checked by CanRefresh and,
        /// plus 1000 ms, the debounce delay.
        /// </summary>
        private readonly int _allowedRefreshPeriod = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;
        private readonly DebounceDispatcher _debounceRefreshTimer = new(DispatcherPriority.Normal);
        private bool _isRefreshing;
        private bool _loadFailed;
        private ILocationComponent _selectedServer;
        private DateTime _lastRefresh = DateTime.MinValue;
        /// <summary>
        /// Set after a failed refresh so that CanRefresh is true whatever _lastRefresh says. It is
        /// cleared by the next manual refresh and on sign-out.
        /// </summary>
        private bool _timerCanceled;

        private DelegateCommand _refreshCommand;
        private DelegateCommand _connectCommand;
        private DelegateCommand _getDedicatedIpCommand;

        public DedicatedIpViewModel(
            ISDKInternal sdk,
            FlagsManager flagsManager,
            ConnectionService connectionService,
            LocationService locationService,
            NarratorService narratorService,
            ILoggerProvider loggerProvider)
        {
            NotNull(sdk, nameof(sdk));
            NotNull(flagsManager, nameof(flagsManager));
            NotNull(connectionService, nameof(connectionService));
            NotNull(locationService, nameof(locationService));
            NotNull(narratorService, nameof(narratorService));
            NotNull(loggerProvider, nameof(loggerProvider));

            _sdk = sdk;
            _flagsManager = flagsManager;
            _connectionService = connectionService;
            _locationService = locationService;
            _narratorService = narratorService;
            _logger = loggerProvider.CreateLogger(nameof(DedicatedIpViewModel));

            // A change in Count decides which of the three view states applies, so every
            // collection change notifies all three.
            FullList.CollectionChanged += (_, _) =>
            {
                RaisePropertyChanged(nameof(ShowEmptyState));
                RaisePropertyChanged(nameof(ShowErrorState));
                RaisePropertyChanged(nameof(ShowList));
            };

            _sdk.DedicatedIpServerLocationsRefreshStatusChanged += OnDedicatedIpServerLocationsRefreshStatus;
            _sdk.AuthenticationStatusChanged += OnAuthenticationStatusChanged;
            _sdk.VpnConnectionStatusChanged += OnVpnConnectionStatusChanged;

            // A signed-in user gets the cached list, plus a fetch if that list is empty. Otherwise
            // PopulateList only mirrors what the SDK holds, without fetching.
            if (_sdk.User != null)
            {
                EnsureInitialLoad();
            }
            else
            {
                PopulateList();
            }
        }

        public UILib.Utils.ConcurrentSmartCollection<ILocationComponent> FullList { get; } = new();

        public ILocationComponent SelectedServer
        {
            get => _selectedServer;
            set => SetProperty(ref _selectedServer, value);
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            private set
            {
                SetProperty(ref _isRefreshing, value);
                RaisePropertyChanged(nameof(ShowEmptyState));
                RaisePropertyChanged(nameof(ShowErrorState));
                RaisePropertyChanged(nameof(ShowList));
            }
        }

        /// <summary>
        /// While refreshing, all three are false. Otherwise exactly one is true: error if the load
        /// failed, else empty if Count is 0, else list.
        /// </summary>
        public bool ShowEmptyState => !_isRefreshing && !_loadFailed && FullList.Count == 0;
        public bool ShowErrorState => !_isRefreshing && _loadFailed;
        public bool ShowList => !_isRefreshing && !_loadFailed && FullList.Count > 0;
        /// <summary>
        /// A manual refresh at time T leaves this false until T plus 300000 ms. With _lastRefresh
        /// at DateTime.MinValue the elapsed time is huge, so the first refresh is allowed.
        /// </summary>
        public bool CanRefresh => _timerCanceled || DateTime.Now.Subtract(_lastRefresh).TotalMilliseconds >= _allowedRefreshPeriod;

        /// <summary>
        /// CanRefresh depends on the clock, so the command never re-queries it by itself. The
        /// explicit RaiseCanExecuteChanged calls elsewhere are what re-enable or disable it.
        /// </summary>
        public DelegateCommand RefreshCommand => _refreshCommand ??= new DelegateCommand(async () => await RefreshAsync(true), () => CanRefresh);

        /// <summary>
        /// Wraps the selection in a single-hop destination and defers to the connection service's
        /// command, honouring its CanExecute. ObservesProperty re-queries can-execute whenever
        /// SelectedServer changes.
        /// </summary>
        public DelegateCommand ConnectCommand => _connectCommand ??= new DelegateCommand(
            () =>
            {
                if (SelectedServer == null) return;

                var dest = new SingleHopDestination(SelectedServer);
                if (_connectionService.DedicatedIpConnectCommand.CanExecute(dest))
                {
                    _connectionService.DedicatedIpConnectCommand.Execute(dest);
                }
            },
            () => SelectedServer != null)
            .ObservesProperty(() => SelectedServer);

        public DelegateCommand GetDedicatedIpCommand => _getDedicatedIpCommand ??= new DelegateCommand(
            OnGetDedicatedIp,
            () => HasDedicatedIpUrl);

        /// <summary>
        /// The command is disabled when the localized URL string is empty.
        /// </summary>
        public bool HasDedicatedIpUrl => !string.IsNullOrEmpty(Strings.DedicatedIpUrl);

        public async Task<ImageSource> GetFlagAsync(string countryCode)
        {
            return await _flagsManager.GetFlagAsync(countryCode);
        }

        /// <summary>
        /// manual is true from RefreshCommand, which starts the throttle, and false from the
        /// initial load, which does not.
        /// </summary>
        private async Task RefreshAsync(bool manual)
        {
            // An overlapping call returns immediately instead of queueing a second fetch.
            if (IsRefreshing) return;

            IsRefreshing = true;
            try
            {
                if (manual)
                {
                    _lastRefresh = DateTime.Now;
                    _timerCanceled = false;
                    // The callback fires 1000 ms after the window ends, so CanRefresh is already
                    // true when the command and binding are re-queried.
                    _debounceRefreshTimer.Debounce(_allowedRefreshPeriod + 1000, _ =>
                    {
                        _refreshCommand?.RaiseCanExecuteChanged();
                        RaisePropertyChanged(nameof(CanRefresh));
                    });
                    // _lastRefresh was just set, so this disables the refresh button immediately.
                    _refreshCommand?.RaiseCanExecuteChanged();
                }

                await _locationService.RefreshDedicatedIpAsync();
                PopulateList();
                SetLoadFailed(false);
            }
            catch (Exception ex)
            {
                // An account without the feature counts as an empty result, not an error. The list
                // is cleared and the empty state shows.
                if (ex is APIException { ErrorType: ApiErrorType.FeatureUnavailable })
                {
                    _logger.LogWarning("Dedicated IP feature not available for this account.");
                    FullList.Repopulate(Enumerable.Empty<ILocationComponent>());
                    SelectedServer = null;
                    SetLoadFailed(false);
                }
                else
                {
                    _logger.LogError(ex, "Failed to refresh dedicated IP list.");
                    SetLoadFailed(true);
                    _narratorService.RaiseStatusTextUpdateForNarrator(Strings.ErrorRetrievingYourDedicatedIPList);
                }
                // After any failure the throttle is lifted and the pending re-enable is cancelled,
                // so retry is available at once.
                _timerCanceled = true;
                _debounceRefreshTimer.Cancel();
                _refreshCommand?.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(CanRefresh));
            }
            finally
            {
                // Runs after the catch, so the final view-state notifications see the updated
                // _loadFailed.
                IsRefreshing = false;
            }
        }

        private void SetLoadFailed(bool failed)
        {
            // Returns early when the value is unchanged, so no redundant notifications are raised.
            if (_loadFailed == failed) return;
            _loadFailed = failed;
            RaisePropertyChanged(nameof(ShowEmptyState));
            RaisePropertyChanged(nameof(ShowErrorState));
            RaisePropertyChanged(nameof(ShowList));
        }

        private void EnsureInitialLoad()
        {
            PopulateList();

            // Fetches only when nothing is cached. The task is not awaited, and RefreshAsync
            // catches its own exceptions.
            if (FullList.Count == 0)
            {
                RefreshAsync(false);
            }
        }

        private void PopulateList()
        {
            // Only the first entry of the SDK's locations is used. All IServer items beneath it
            // are flattened and sorted by country, then city. A null or empty collection clears
            // the list.
            if (_sdk.DedicatedIpServerLocations?.Count > 0 &&
                _sdk.DedicatedIpServerLocations[0] is { } composite)
            {
                var anyServersList = composite
                    .FindAllItemsByType<IServer>()
                    .OrderBy(server => server.CountryName)
                    .ThenBy(server => server.CityName)
                    .ToList();

                FullList.Repopulate(anyServersList);
            }
            else
            {
                FullList.Repopulate(Enumerable.Empty<ILocationComponent>());
            }

            // Drops a selection that is no longer in the rebuilt list, which also disables
            // ConnectCommand through ObservesProperty.
            if (SelectedServer != null && !FullList.Contains(SelectedServer))
            {
                SelectedServer = null;
            }
        }

        private void OnDedicatedIpServerLocationsRefreshStatus(object sender, RefreshLocationListStatus status)
        {
            // Any completed refresh repopulates, including ones not started by this view model.
            // Other statuses are ignored.
            if (status == RefreshLocationListStatus.RefreshCompleted)
            {
                PopulateList();
            }
        }

        /// <summary>
        /// Any status other than Authenticated resets the list, error state and throttle, so the
        /// next sign-in starts fresh.
        /// </summary>
        private void OnAuthenticationStatusChanged(object sender, AuthenticationStatus status)
        {
            if (status == AuthenticationStatus.Authenticated)
            {
                EnsureInitialLoad();
            }
            else
            {
                FullList.Repopulate(Enumerable.Empty<ILocationComponent>());
                SelectedServer = null;
                SetLoadFailed(false);
                _lastRefresh = DateTime.MinValue;
                _timerCanceled = false;
                _debounceRefreshTimer.Cancel();
                _refreshCommand?.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(CanRefresh));
            }
        }

        /// <summary>
        /// A connection change only re-queries the refresh command's can-execute.
        /// </summary>
        private void OnVpnConnectionStatusChanged(object sender, ConnectionStatus previous, ConnectionStatus current)
        {
            _refreshCommand?.RaiseCanExecuteChanged();
        }

        private void OnGetDedicatedIp()
        {
            ProcessUtils.LaunchUrl(Strings.DedicatedIpUrl);
        }
    }
}
