/*
 * Drives the home screen's world map and connection panel by turning VPN SDK events for connection
 * status, location-list refreshes and the user's geolocation into map pushpins, status text and
 * map recentering. Pins live in two source lists, one for countries and one for cities, rebuilt
 * when a location refresh completes; UpdateViewport copies one of them into the bound PushPins
 * collection, chosen by whether ZoomLevel is below the city threshold. While connected at country
 * zoom, the active country's pin is moved onto its city's coordinates, and it is moved back on
 * disconnect. The theme setting picks the tile layer, a timer bounds the loading overlay, and
 * expander and zoom changes are saved or announced through the narrator service.
 */
using System;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;
using Prism.Mvvm;
using Prism.Events;
using Prism.Commands;
using UILib.Utils;
using VpnSDK;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Extensions;
using VpnSDK.Interfaces;
using UIHelper = UILib.Utils.UIHelper;
using MapControl;
using MapControl.Caching;
using Microsoft.Extensions.Logging;
using CyviNor.Services;
using CyviNor.Settings;
using CyviNor.Controls;
using CyviNor.Dtos;
using CyviNor.Events;
using CyviNor.Common.Utils;
using CyviNor.Enums;
using CyviNor.ViewModels.Services;
using CyviNor.Common.Utils.EventArgs;
using Location = MapControl.Location;
using Strings = MELVINIX.Assets.Strings;
using GridExpanderDirection = CyviNor.Enums.GridExpanderDirection;

namespace CyviNor.Modules.Home.ViewModels
{
    /// <summary>
    /// The view model that binds to the HomeView.xaml
    /// </summary>
    public class HomeViewModel : BindableBase
    {
        #region constant
        /// <summary>
        /// Lower bound for the saved thumb position when the expander is restored to the right; see
        /// SetGridExpanderState.
        /// </summary>
        private const double ConnectionInfoPanelMinWidth = 365;

        /// <summary>
        /// At or above this zoom UpdateViewport shows city pins, below it country pins.
        /// </summary>
        private const int CityAnnotationsZoomLevel = 4;
        private const int MaxAnnotationsZoomLevel = 5;
        private const int MinAnnotationsZoomLevel = 3;
        /// <summary>
        /// Interval in milliseconds after which the loading overlay is hidden.
        /// </summary>
        private const int MapLoadingTimeout = 5000;

        /// <summary>
        /// The zoom box is shown only when the map is wider than this.
        /// </summary>
        private const int ZoomBoxMinWidth = 85;
        #endregion

        #region Fields
        private readonly IEventAggregator _eventAggregator;
        private readonly MapTileLayer _lightMapLayer;
        private readonly MapTileLayer _darkMapLayer;
        private readonly ILogger _logger;

        private double _zoomLevel;
        private DelegateCommand _zoomInCommand;
        private DelegateCommand _zoomOutCommand;
        private DelegateCommand _gridExpanderDirectionChangedCommand;
        private DelegateCommand _gridExpanderLoadedCommand;
        private DelegateCommand _mapViewVisibilityChangedCommand;
        private DelegateCommand<MapZoomChangedEventArgs> _mapZoomChangedCommand;
        private DelegateCommand<SizeChangedEventArgs> _mapSizeChangedCommand;
        private MapEx _map;
        private bool _isMapVisible;
        /// <summary>
        /// Gate for the loading overlay; it is set when the map becomes visible or the user
        /// location changes, and cleared when a request is refused or the timer hides the overlay.
        /// </summary>
        private bool _canShowLoadingMapScreen;
        private bool _isLoading = false;
        private UIElement _currentMapLayer;
        /// <summary>
        /// Started when the overlay is shown; its Elapsed handler stops it, so it acts once per
        /// Start.
        /// </summary>
        private Timer _hideMapLoading = new Timer(MapLoadingTimeout);
        private GridExpanderDelta _gridExpanderCurrentDelta = new GridExpanderDelta();
        private bool _showZoomBox;
        private string _currentConnectStatus = Strings.Disconnected;
        private Location _mapCenter = new Location(60, 0);
        #endregion

        #region Properties
        /// <summary>
        /// Bound collection of the visible pins; UpdateViewport clears it and refills it from one
        /// of the two lists below.
        /// </summary>
        public ConcurrentSmartCollection<MapAnnotationPushPin> PushPins { get; private set; } = new ConcurrentSmartCollection<MapAnnotationPushPin>();
        public List<MapAnnotationPushPin> CountryPushPins { get; private set; } = new List<MapAnnotationPushPin>();
        public List<MapAnnotationPushPin> CityPushPins { get; private set; } = new List<MapAnnotationPushPin>();
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }
        public NarratorService NarratorService { get; }
        /// <summary>
        /// Allows for setting the reference of the common VPN SDK.
        /// </summary>
        public ISDKInternal SDK { get; set; }
        public LocationService LocationService { get; private set; }
        public ConnectionService ConnectionService { get; private set; }
        #endregion

        /// <summary>
        /// Other members use the services stored here, so every assignment must happen before any
        /// of them is called.
        /// </summary>
        public HomeViewModel(ISDKInternal sdk,
                             LocationService locationService,
                             ConnectionService connectionService,
                             AppSettingsManager settingsManager,
                             ILoggerProvider loggerProvider,
                             IEventAggregator eventAggregator,
                             MapTileLayer darkMapTileLayer,
                             MapTileLayer lightMapTileLayer,
                             NarratorService narratorService)
        {
            // In the designer the constructor returns before any field or event handler is set.
            if (UIHelper.IsInDesignMode(Application.Current.MainWindow)) { return; }

            _logger = loggerProvider.CreateLogger(nameof(HomeViewModel));

            Guard.Requires.NotNull(sdk, nameof(sdk));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));

            SDK = sdk;

            SDK.VpnConnectionStatusChanged += SDK_VpnConnectionStatusChanged;
            SDK.LocationsRefreshStatusChanged += SDK_LocationsRefreshStatusChanged;
            SDK.UserLocationStatusChanged += SDK_UserLocationStatusChanged;

            SettingsManager = settingsManager;
            SettingsManager.Settings.PropertyChanged += Settings_PropertyChanged;

            LocationService = locationService;
            ConnectionService = connectionService;
            _eventAggregator = eventAggregator;
            _darkMapLayer = darkMapTileLayer;
            _lightMapLayer = lightMapTileLayer;
            NarratorService = narratorService;

            // Setting the start zoom here goes from 0 to 3; both are below 4, so no threshold is
            // crossed and UpdateViewport does not run yet.
            ZoomLevel = MinAnnotationsZoomLevel;

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the bound IsLoading
            // is changed on the display thread.
            _hideMapLoading.Elapsed += (s, e) =>
            {
                if (IsLoading)
                {
                    UIHelper.RunOnDisplayThread(() =>
                    {
                        IsLoading = false;
                        _canShowLoadingMapScreen = false;
                    });
                }
                _hideMapLoading.Stop();
            };

            // The overlay is shown only when the gate is open, the payload is true and the map is
            // visible; any other request closes the gate, so later requests are refused until it
            // is reopened. The subscription runs on the UI thread and keeps a strong reference to
            // this handler.
            _eventAggregator.GetEvent<ShowLoadingMapScreen>().Subscribe(showLoadingMapScreen =>
            {
                try
                {
                    if (_canShowLoadingMapScreen && showLoadingMapScreen &&
                        IsMapVisible)
                    {
                        UIHelper.RunOnDisplayThread(() => { IsLoading = true; });

                        _hideMapLoading.Start();
                    }
                    else
                    {
                        _canShowLoadingMapScreen = false;
                    }
                }
                catch { }
            }, ThreadOption.UIThread, true);

            // A theme change reselects the tile layer, which is null while the map is hidden;
            // Settings_PropertyChanged also raises CurrentMapLayer for the same change.
            SettingsManager.Settings.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(AppSettings.Theme))
                {
                    SetCurrentMapLayer();
                }
            };
        }

        #region Commands

        /// <summary>
        /// Binds to the _zoomInCommand
        /// </summary>
        public DelegateCommand ZoomInCommand => _zoomInCommand ?? (_zoomInCommand = new DelegateCommand(() =>
        {
            // Does nothing until MapLoaded has supplied the map control.
            _map?.ZoomIn();
        }));

        /// <summary>
        /// Binds to the _zoomOutCommand
        /// </summary>
        public DelegateCommand ZoomOutCommand => _zoomOutCommand ?? (_zoomOutCommand = new DelegateCommand(() =>
        {
            _map?.ZoomOutToLimits();
        }));

        /// <summary>
        /// Returns early when the settings already match the current delta, so an unchanged
        /// expander is neither announced nor saved. Otherwise the narrator announcement uses the
        /// current delta's direction before that delta is written to the settings and saved.
        /// </summary>
        public DelegateCommand GridExpanderDirectionChangedCommand => _gridExpanderDirectionChangedCommand ?? (_gridExpanderDirectionChangedCommand = new DelegateCommand(() =>
        {
            if (SettingsManager.Settings.Window.HomeScreenExpanderDirection == GridExpanderCurrentDelta.Direction &&
                SettingsManager.Settings.Window.HomeScreenExpanderThumbPosition == GridExpanderCurrentDelta.Position)
            {
                return;
            }
            RaiseNarratorStatusTextUpdate();
            SettingsManager.Settings.Window.HomeScreenExpanderDirection = GridExpanderCurrentDelta.Direction;
            SettingsManager.Settings.Window.HomeScreenExpanderThumbPosition = GridExpanderCurrentDelta.Position;
            SettingsManager.Save();
        }));

        /// <summary>
        /// Runs only when the map is visible: it reopens the loading-overlay gate, selects the tile
        /// layer for the theme and recenters on the known user location, if there is one.
        /// </summary>
        public DelegateCommand MapViewVisibilityChangedCommand => _mapViewVisibilityChangedCommand ?? (_mapViewVisibilityChangedCommand = new DelegateCommand(() =>
        {
            if (IsMapVisible)
            {
                _canShowLoadingMapScreen = true;
                SetCurrentMapLayer();

                if (LocationService.CurrentLocation != null)
                {
                    SetMapCenterLocation(LocationService.CurrentLocation);
                }
            }
        }));

        /// <summary>
        /// Binds to the _gridExpanderLoadedCommand
        /// </summary>
        public DelegateCommand GridExpanderLoadedCommand => _gridExpanderLoadedCommand ?? (_gridExpanderLoadedCommand = new DelegateCommand(() =>
        {
            // Restores the expander from the saved settings first, then selects the tile layer if
            // the map is already visible.
            SetGridExpanderState();

            if (IsMapVisible)
            {
                SetCurrentMapLayer();
            }
        }));

        /// <summary>
        /// Binds to the _mapZoomChangedCommand
        /// </summary>
        public DelegateCommand<MapZoomChangedEventArgs> MapZoomChangedCommand => _mapZoomChangedCommand ?? (_mapZoomChangedCommand = new DelegateCommand<MapZoomChangedEventArgs>((zoomChangeParameter) =>
        {
            var zoomAnnouncement = string.Empty;
            // A zoom action other than In or Out leaves the announcement as an empty string, which
            // is still passed to the narrator.
            switch (zoomChangeParameter.Action)
            {
                case ZoomAction.In:
                    zoomAnnouncement = string.Format(Strings.ZoomedInPercentage, zoomChangeParameter.ZoomPercentage);
                    break;
                case ZoomAction.Out:
                    zoomAnnouncement = string.Format(Strings.ZoomedOutPercentage, zoomChangeParameter.ZoomPercentage);
                    break;
            }
            NarratorService.RaiseStatusTextUpdateForNarrator(zoomAnnouncement);
        }));

        /// <summary>
        /// Binds to the _mapSizeChangedCommand
        /// </summary>
        public DelegateCommand<SizeChangedEventArgs> MapSizeChangedCommand => _mapSizeChangedCommand ?? (_mapSizeChangedCommand = new DelegateCommand<SizeChangedEventArgs>((System.Windows.SizeChangedEventArgs args) =>
        {
            // For example, a width of 85 hides the zoom box and 86 shows it.
            ShowZoomBox = args.NewSize.Width > ZoomBoxMinWidth;
        }));

        #endregion

        #region Properties
        public string CurrentConnectionStatus { get => _currentConnectStatus; set => SetProperty(ref _currentConnectStatus, value); }
        public bool IsMapVisible
        {
            get => _isMapVisible;
            set
            {
                SetProperty(ref _isMapVisible, value);
            }
        }
        public AppSettingsManager SettingsManager { get; }
        public UIElement CurrentMapLayer { get => _currentMapLayer; set => SetProperty(ref _currentMapLayer, value); }
        public GridExpanderDelta GridExpanderCurrentDelta { get => _gridExpanderCurrentDelta; set => SetProperty(ref _gridExpanderCurrentDelta, value); }
        /// <summary>
        /// UpdateViewport runs only when the value crosses the city threshold of 4. For example,
        /// 3.5 to 4 rebuilds the pins, 4 to 4.8 does not, and 4.2 to 3.9 rebuilds them again.
        /// </summary>
        public double ZoomLevel
        {
            get => _zoomLevel;
            set
            {
                var previous = _zoomLevel;
                SetProperty(ref _zoomLevel, value);

                // Update the viewport on if it crosses a threshold
                if ((value >= CityAnnotationsZoomLevel && previous < CityAnnotationsZoomLevel) || (value < CityAnnotationsZoomLevel && previous >= CityAnnotationsZoomLevel))
                {
                    UpdateViewport();
                }
            }
        }
        public Location MapCenter { get => _mapCenter; set => SetProperty(ref _mapCenter, value); }
        /// <summary>
        /// The annotation zoom limits, 3 and 5, exposed for binding.
        /// </summary>
        public int MinZoomLevel { get => MinAnnotationsZoomLevel; }
        public int MaxZoomLevel { get => MaxAnnotationsZoomLevel; }

        public bool ShowZoomBox { get => _showZoomBox; set => SetProperty(ref _showZoomBox, value); }
        /// <summary>
        /// Written by the connection status handler without raising a change notification.
        /// </summary>
        public VpnSDK.Enums.ConnectionStatus VpnConnectionStatus { get; set; }
        #endregion

        #region Public methods
        /// <summary>
        /// Stores the map control that the zoom commands and SetMapCenterLocation act on.
        /// </summary>
        public void MapLoaded(MapEx map)
        {
            _map = map;
        }

        /// <summary>
        /// On map zoom changes update which pushpins are visible
        /// </summary>
        public void UpdateViewport()
        {
            PushPins.Clear();

            if (ZoomLevel < CityAnnotationsZoomLevel)
            {
                // The connection check compares the localized status text, so it depends on
                // CurrentConnectionStatus being set from the same Strings values. A failure while
                // moving the country pin is logged, and the country pins are still shown.
                if ((CurrentConnectionStatus == Strings.Connected || CurrentConnectionStatus == Strings.Connecting) && !string.IsNullOrEmpty(SettingsManager.Settings.Vpn.SelectedCity))
                {
                    try
                    {
                        SetCountryCoordinatePushPin();
                    }
                    catch(Exception error)
                    {
                        _logger.LogWarning("Error when setting country coordinate push pin: " + error.Message);
                    }

                }

                PushPins.AddRange(CountryPushPins);
            }
            else
            {
                PushPins.AddRange(CityPushPins);
            }
        }
        #endregion

        #region Private methods
        private void SetCountryCoordinatePushPin()
        {
            // Finds the city pin of the active connection, then moves that connection's country
            // pin onto the city's coordinates so the country pin marks the connected city.
            var cityPushPin = CityPushPins.FirstOrDefault(x => x.LocationComponent?.Id == SDK.ActiveConnectionInformation?.LocationComponent?.CityCode);
            if (cityPushPin != null && SDK?.ActiveConnectionInformation?.LocationComponent?.CountryCode != null)
            {
                UpdateCountryPushPinCoordinates(SDK.ActiveConnectionInformation?.LocationComponent?.CountryCode, cityPushPin.Coordinates.Latitude, cityPushPin.Coordinates.Longitude);
            }
        }

        /// <summary>
        /// Undoes SetCountryCoordinatePushPin by looking up the country with the same code in the
        /// first VPN network and moving the pin back to that country's own coordinates. Nothing
        /// happens for a null pin or an unknown code.
        /// </summary>
        private void ResetCountryCordinatePushPin(MapAnnotationPushPin mapAnnotationPushPinInfo)
        {
            if (mapAnnotationPushPinInfo == null)
            {
                return;
            }

            var country = SDK?.VpnNetworks?.FirstOrDefault()?.FindAllItemsByType<ICountry>()
                .Where(country => country.CountryCode == mapAnnotationPushPinInfo?.LocationComponent?.CountryCode)
                .FirstOrDefault();

            if (country != null)
            {
                UpdateCountryPushPinCoordinates(mapAnnotationPushPinInfo?.LocationComponent?.CountryCode, country.GeoCoordinate.Latitude, country.GeoCoordinate.Longitude);
            }
        }

        /// <summary>
        /// Changes the existing Coordinates object in place instead of replacing it. An empty code
        /// or a code with no country pin leaves every pin unchanged.
        /// </summary>
        private void UpdateCountryPushPinCoordinates(string countryCode, double latitude, double longitude)
        {
            if (string.IsNullOrEmpty(countryCode))
                return;

            var countryPushPin = CountryPushPins.FirstOrDefault(x => x.LocationComponent?.Id == countryCode);
            if (countryPushPin != null)
            {
                countryPushPin.Coordinates.Latitude = latitude;
                countryPushPin.Coordinates.Longitude = longitude;
            }
        }

        /// <summary>
        /// Connecting marks the pins of LocationService.CurrentNetworkDestination, while Connected
        /// marks those of SDK.ActiveConnectionInformation. Only Connected rebuilds the viewport,
        /// which moves the country pin onto the city pin.
        /// </summary>
        private void SDK_VpnConnectionStatusChanged(object sender, VpnSDK.Enums.ConnectionStatus previous, VpnSDK.Enums.ConnectionStatus current)
        {
            VpnConnectionStatus = current;

            IConnectionInfo info = SDK.ActiveConnectionInformation;
            switch (current)
            {
                case VpnSDK.Enums.ConnectionStatus.Connecting:

                    // Set current country/city to connecting
                    if (LocationService.CurrentNetworkDestination != null)
                    {
                        CountryPushPins.FirstOrDefault(x => x.LocationComponent.Id == LocationService.CurrentNetworkDestination.CountryCode)?.SetConnectionStatus(VpnSDK.Enums.ConnectionStatus.Connecting);
                        CityPushPins.FirstOrDefault(x => x.LocationComponent.Id == LocationService.CurrentNetworkDestination.CityCode)?.SetConnectionStatus(VpnSDK.Enums.ConnectionStatus.Connecting);
                    }

                    // Set network status
                    CurrentConnectionStatus = Strings.Connecting;
                    break;

                case  VpnSDK.Enums.ConnectionStatus.Connected:

                    // Set current country/city to connected
                    CountryPushPins.FirstOrDefault(x => x.LocationComponent.Id == info?.LocationComponent.CountryCode)?.SetConnectionStatus(VpnSDK.Enums.ConnectionStatus.Connected);
                    CityPushPins.FirstOrDefault(x => x.LocationComponent.Id == info?.LocationComponent?.CityCode)?.SetConnectionStatus(VpnSDK.Enums.ConnectionStatus.Connected);

                    // Set network status
                    CurrentConnectionStatus = Strings.Connected;

                    UpdateViewport();

                    break;

                case VpnSDK.Enums.ConnectionStatus.Disconnecting:
                    // Set network status
                    CurrentConnectionStatus = Strings.Disconnecting;
                    break;

                // Resets the first pin in each list that is not Disconnected. The country pin is
                // kept so its coordinates can be restored afterwards, and a failure during that
                // restore is logged as a warning.
                case VpnSDK.Enums.ConnectionStatus.Disconnected:
                    // Set current country/city to disconnected
                    var countryPushpin = CountryPushPins.FirstOrDefault(x => x.ConnectionStatus != VpnSDK.Enums.ConnectionStatus.Disconnected);
                    countryPushpin?.SetConnectionStatus(VpnSDK.Enums.ConnectionStatus.Disconnected);
                    CityPushPins.FirstOrDefault(x => x.ConnectionStatus != VpnSDK.Enums.ConnectionStatus.Disconnected)?.SetConnectionStatus(VpnSDK.Enums.ConnectionStatus.Disconnected);

                    // Set network status
                    CurrentConnectionStatus = Strings.Disconnected;

                    try
                    {
                        ResetCountryCordinatePushPin(countryPushpin);
                    }
                    catch (Exception error)
                    {
                        _logger.LogWarning("Error when resetting country coordinate push pin: " + error.Message);
                    }

                    break;
            }
        }

        private void SetGridExpanderState()
        {
            // A right-pointing expander is clamped to at least 365; any other direction gets
            // position 0. For example, Right with 200 saved gives 365, Right with 500 gives 500,
            // and Left with 500 gives 0.
            var expanderThumbPosition = SettingsManager.Settings.Window.HomeScreenExpanderDirection == GridExpanderDirection.Right
                                                ? Math.Max(ConnectionInfoPanelMinWidth, SettingsManager.Settings.Window.HomeScreenExpanderThumbPosition)
                                                : 0;

            if (SettingsManager.Settings.Window.HomeScreenExpanderDirection == GridExpanderCurrentDelta.Direction &&
                 expanderThumbPosition == GridExpanderCurrentDelta.Position)
            {
                return;
            }

            // A new delta object is assigned instead of changing the current one, so SetProperty
            // raises a change for the binding.
            GridExpanderCurrentDelta = new GridExpanderDelta
            {
                Direction = SettingsManager.Settings.Window.HomeScreenExpanderDirection,
                Position = expanderThumbPosition
            };
        }

        /// <summary>
        /// When a refresh completes, both pin lists are rebuilt from the first VPN network, so at
        /// least one network must exist. The one active pin of each old list is found first, and
        /// its connection status is copied to the new pin with the same Id. New country pins start
        /// at the country's own coordinates, so UpdateViewport then moves the active country pin
        /// onto its city again if a connection is up.
        /// </summary>
        private void SDK_LocationsRefreshStatusChanged(object sender, RefreshLocationListStatus args)
        {
            if (args == RefreshLocationListStatus.RefreshCompleted)
            {
                var activeCityPushpin = CityPushPins.FirstOrDefault(x=>x.ConnectionStatus != VpnSDK.Enums.ConnectionStatus.Disconnected);
                var activeCountryPushpin = CountryPushPins.FirstOrDefault(x => x.ConnectionStatus != VpnSDK.Enums.ConnectionStatus.Disconnected);

                this.CountryPushPins = SDK.VpnNetworks[0]
                                             .FindAllItemsByType<ICountry>()
                                             .Select(c =>
                                             {
                                                 var pushPin = new MapAnnotationPushPin(c, new Location(c.GeoCoordinate.Latitude, c.GeoCoordinate.Longitude), string.Empty, c.CountryName);
                                                 if (activeCountryPushpin != null && pushPin.LocationComponent.Id == activeCountryPushpin.LocationComponent.Id)
                                                 {
                                                     pushPin.ConnectionStatus = activeCountryPushpin.ConnectionStatus;
                                                 }
                                                 return pushPin;
                                             })
                                             .ToList();

                this.CityPushPins = SDK.VpnNetworks[0]
                                             .FindAllItemsByType<ICity>()
                                             .Select(c =>
                                             {
                                                 var pushPin = new MapAnnotationPushPin(c, new Location(c.GeoCoordinate.Latitude, c.GeoCoordinate.Longitude), string.Empty, $"{c.CityName}, {c.CountryCode}");
                                                 if (activeCityPushpin != null && pushPin.LocationComponent.Id == activeCityPushpin.LocationComponent.Id)
                                                 {
                                                     pushPin.ConnectionStatus = activeCityPushpin.ConnectionStatus;
                                                 }
                                                 return pushPin;
                                             })
                                             .ToList();

                UpdateViewport();
            }
        }

        /// <summary>
        /// Makes the binding read CurrentMapLayer again after a theme change.
        /// </summary>
        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AppSettings.Theme))
            {
                RaisePropertyChanged(nameof(CurrentMapLayer));
            }
        }

        /// <summary>
        /// Any user-location report reopens the loading-overlay gate, whatever its status. The map
        /// is recentered only when a location was given, the map control is loaded and the map is
        /// visible.
        /// </summary>
        private void SDK_UserLocationStatusChanged(object sender, OperationStatus status, NetworkGeolocation args)
        {
            // allow the loading map screen to show after the internal location changes
            _canShowLoadingMapScreen = true;

            if (args != null && _map != null && IsMapVisible)
            {
                SetMapCenterLocation(args);
            }
        }

        /// <summary>
        /// Sets the map control's Center directly on the display thread; the bound MapCenter
        /// property is not changed.
        /// </summary>
        private void SetMapCenterLocation(NetworkGeolocation args)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                _map.Center = new Location(args.Latitude, args.Longitude);
            });
        }

        private void SetCurrentMapLayer()
        {
            // A hidden map gets a null layer, so no tiles are shown while it is hidden.
            CurrentMapLayer = !IsMapVisible ? null : GetMapLayer();
        }

        private MapTileLayer GetMapLayer()
        {
            // Any theme other than Dark uses the light layer.
            return SettingsManager.Settings.Theme == ThemeColor.Dark ? _darkMapLayer : _lightMapLayer;
        }

        private void RaiseNarratorStatusTextUpdate()
        {
            // Only Right and Left are announced; any other direction raises no narrator update.
            if (GridExpanderCurrentDelta.Direction == GridExpanderDirection.Right)
            {
                NarratorService.RaiseStatusTextUpdateForNarrator(Strings.ConnectionDetailsExpanded);
            }
            else if (GridExpanderCurrentDelta.Direction == GridExpanderDirection.Left)
            {
                NarratorService.RaiseStatusTextUpdateForNarrator(Strings.MapViewExpanded);
            }
        }
        #endregion
    }
}
