/*
 * Runs a guided spotlight tour over the main window, one highlighted element at a time. At
 * construction a background task parses the embedded JSON tour and checks it against the app
 * version, the last-seen version in settings and the trigger type. If it applies, the task pushes
 * the root route onto a stack and blocks on an auto-reset event until Start signals it; Start is
 * first called on a product-access change. The stack then walks the route tree depth-first,
 * navigating to modules or tabs and showing each route's spotlights in order. NextCommand advances
 * the tour, and hiding the spotlight saves the seen version and ID to settings.
 */
using MELVINIX.Assets;
using MELVINIX.Common;
using MELVINIX.Common.Attributes;
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Extensions;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Enums;
using MELVINIX.Core.Extensions;
using MELVINIX.Services.Dialogs.Dtos;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Helpers;
using CyviNor.Model;
using CyviNor.ViewModels.Services;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using UILib.Utils;

namespace CyviNor.Services
{
    public class SpotlightNavigatorService : BindableProperty
    {
        /// <summary>
        /// Name of the main view element. It is looked up in the WPF visual tree and through UI
        /// Automation, and its position becomes the overlay rectangle.
        /// </summary>
        private const string MainView = "Main";
        private const int SpotlightNarratorDelaySeconds = 3;
        private const string SpotlightCallout = "SpotlightCallout";


        /// <summary>
        /// The spotlight now on screen. Null means there is none, and MoveToNextRoute sets it to
        /// null when the tour runs out of routes.
        /// </summary>
        public Spotlight CurrentStep
        {
            get => Get<Spotlight>();
            set => Set(value);
        }

        public bool ShowSpotLightPopup
        {
            get => Get(defaultValue: false);
            set => Set(value);
        }

        public bool IsSpotlightVisible
        {
            get => Get(defaultValue: false);
            set
            {
                // Settings are saved only when the property is set to false and Set returns true
                // for this assignment.
                bool isVisible = Set(value);

                if (!value && isVisible)
                {
                    // The revision is dropped so the stored version compares with
                    // CanShowSpotlight's versions, which are trimmed the same way.
                    var productVersion = ApplicationHelper.GetProductVersion().WithoutRevision();
                    _settingsManager.Settings.SpotlightSeenVersion = productVersion;
                    // Stores 0 when no configuration has been loaded.
                    _settingsManager.Settings.SpotlightSeenID = _configuration?.SpotlightID ?? 0;
                    _settingsManager.Save();
                    _aggregator.GetEvent<PubSubEvent<object>>().Publish(null);
                }
            }
        }

        private readonly NarratorService _narratorService;
        private readonly ITelemetryService _telemetryService;
        private readonly UserAccountService _userAccountService;
        private readonly IEventAggregator _aggregator;
        private readonly ILogger _logger;
        /// <summary>
        /// The top pointer is the route in progress. Each pointer records which spotlight of its
        /// route is shown and which child route comes next. The stack is read and changed from
        /// background tasks.
        /// </summary>
        private readonly ConcurrentStack<NavigationRoutePointer> _routeStack = new();
        /// <summary>
        /// Guards the lazily parsed _configuration, which is read from background tasks and through
        /// the Configuration property.
        /// </summary>
        private readonly object _configLock = new();

        private readonly AppSettingsManager _settingsManager;

        /// <summary>
        /// Signalled by Start and waited on by Initialize's background task. As an auto-reset
        /// event, each Set releases a single waiter.
        /// </summary>
        private readonly System.Threading.AutoResetEvent _mainViewRendered;

        private SpotLightRoot _configuration;
        /// <summary>
        /// UI Automation view of the main window. It is created on the display thread in
        /// StartSpotlight and searched by NavigateTab.
        /// </summary>
        private AutomationElement _mainWindow;

        public SpotLightRoot Configuration
        {
            get
            {
                lock (_configLock)
                    return _configuration;
            }
        }

        public SpotlightNavigatorService(IEventAggregator eventAggregator, ILoggerProvider loggerProvider, ITelemetryService telemetryService,
            NarratorService narratorService, UserAccountService userAccountService, AppSettingsManager settingsManager)
        {
            Guard.Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
            Guard.Requires.NotNull(narratorService, nameof(narratorService));
            Guard.Requires.NotNull(userAccountService, nameof(userAccountService));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));

            _aggregator = eventAggregator;
            _narratorService = narratorService;
            _telemetryService = telemetryService;
            _userAccountService = userAccountService;
            _settingsManager = settingsManager;
            _logger = loggerProvider.CreateLogger(nameof(SpotlightNavigatorService));
            _mainViewRendered = new AutoResetEvent(false);

            _userAccountService.ProductAccessChanged += OnProductAccessChanged;

            // Starts loading the automatic tour at once, but the tour only begins after Start has
            // released the wait.
            Initialize();
        }

        private bool _isStarted;

        /// <summary>
        /// _isStarted makes only the first ProductAccessChanged call Start, and later changes are
        /// ignored.
        /// </summary>
        [EventPriority(int.MaxValue)]
        private void OnProductAccessChanged(object sender, ProductAccess e)
        {
            if (!_isStarted)
            {
                _isStarted = true;
                Start();

            }
        }

        private DelegateCommand<DialogActionEx> _nextCommand;
        /// <summary>
        /// Closes the popup, then runs the optional action. A failing action is logged and
        /// recorded, but the tour still advances. Unless the action is a cancel, MoveNext picks the
        /// next step. When there is none, the step is cleared and the spotlight hidden, which saves
        /// the seen version.
        /// </summary>
        public DelegateCommand<DialogActionEx> NextCommand =>
            _nextCommand ??= new DelegateCommand<DialogActionEx>(async action =>
            {
                ShowSpotLightPopup = false;
                
                if (action?.Action is not null)
                {
                    try
                    {
                        await action.Action().ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Spotlight action delegate threw.");
                        _telemetryService.RecordException(ex);
                    }
                }

                bool isCancel = action?.IsCancel ?? false;
                // Short-circuits, so a cancel never calls MoveNext and always ends the tour.
                bool moved = !isCancel && await MoveNext();
                if (!moved)
                {
                    CurrentStep = null;
                    _logger.LogInformation("No spotlight to show or user cancelled.");
                    IsSpotlightVisible = false;
                    return;
                }

                // When MoveNext has crossed into another route, MoveToNextSpotlightOrRoute has
                // already positioned the new step, and this call positions it again.
                await SetSpotlightPosition();
            });

        /// <summary>
        /// Lets one waiting Initialize task proceed; if nobody waits yet, the signal stays set for
        /// the next waiter.
        /// </summary>
        public void Start()
        {
            _mainViewRendered.Set();
        }

        /// <summary>
        /// Finds the window, main view and target element, and scrolls the target into view. It
        /// then measures the target relative to the main view, plus the callout and overlay
        /// rectangles, and passes all three to CurrentStep.Update. Last it focuses the callout and
        /// opens the popup. It returns false when there is no step or the target cannot be found.
        /// </summary>
        public async Task<bool> SetSpotlightPosition(bool isWindowResize = false)
        {
            if (CurrentStep == null)
            {
                _logger.LogWarning("Cannot set spotlight position: CurrentStep is null");
                return false;
            }

            Window mainWindow;
            FrameworkElement mainView;
            FrameworkElement element;

            try
            {
                (mainWindow, mainView, element) = await GetTargetElementAsync(CurrentStep);
            }
            catch (Exception ex)
            {
                // A target that cannot be found hides the whole spotlight, which also takes the
                // save path in IsSpotlightVisible.
                IsSpotlightVisible = false;
                _logger.LogWarning("Error while setting spotlight position. {message}", ex.Message);
                return false;
            }

            await UIHelper.RunOnDisplayThreadAsync(() =>
            {
                element?.BringIntoView();
                // The layout update makes the bounds measured next reflect the scroll done by
                // BringIntoView.
                mainWindow.UpdateLayout();
            });

            var actualElementBounds = await UIHelper.GetControlRectAsync(element, mainView);
            var calloutRect = await UIHelper.GetElementPositionAsync(mainWindow, SpotlightCallout);
            var overlayRect = await UIHelper.GetElementPositionAsync(mainWindow, MainView);
            
            CurrentStep.Update(actualElementBounds, calloutRect, overlayRect);

            if (!isWindowResize)
            {
                // Resize calls skip this, so moving the window does not re-announce the same step.
                UIHelper.DelayRun(NarrateSpotlight, TimeSpan.FromSeconds(SpotlightNarratorDelaySeconds));
            }

            await UIHelper.RunOnDisplayThreadAsync(() =>
            {
                UIHelper.SetFocus(SpotlightCallout);
                ShowSpotLightPopup = true;
            });

            return true;
        }

        /// <summary>
        /// Each missing link in the chain window, then "Main" view, then named target throws.
        /// SetSpotlightPosition catches it and turns it into a false result.
        /// </summary>
        private async Task<(Window mainWindow, FrameworkElement mainView, FrameworkElement element)> GetTargetElementAsync(Spotlight currentStep)
        {
            if (string.IsNullOrEmpty(CurrentStep.TargetElementName))
                throw new Exception("TargetElementName is null or empty");

            var mainWindow = await ApplicationUIHelper.GetApplicationWindowAsync();
            if (mainWindow is null)
                throw new Exception("Unable to get the application main window.");

            var mainView = await mainWindow.FindVisualChildAsync(MainView);
            if (mainView is null)
                throw new Exception("Unable to locate the application main view.");

            var element = await mainView.FindVisualChildAsync(CurrentStep.TargetElementName);
            if (element is null)
                throw new Exception($"Unable to locate the target {CurrentStep.TargetElementName}");

            return (mainWindow, mainView, element);
        }

        /// <summary>
        /// Returns the configuration only when it parses and CanShowSpotlight accepts it. Each
        /// accepted call pushes another root pointer onto the route stack.
        /// </summary>
        private SpotLightRoot LoadSpotlights(TriggerType triggerType)
        {
            try
            {
                if (!TryLoadConfiguration(out var configuration))
                    return null;

                if (!CanShowSpotlight(configuration, triggerType))
                {
                    _logger.LogInformation("Spotlight is not applicable. Requested trigger {Requested}, configured {Configured}.", triggerType, configuration.TriggerType);
                    return null;
                }

                // SpotlightIndex -1 means no spotlight of the route is shown yet. RouteIndex 0
                // makes the first child route the next one to visit.
                _routeStack.Push(new NavigationRoutePointer()
                {
                    Route = configuration.Route,
                    SpotlightIndex = -1,
                    RouteIndex = 0
                });
                return configuration;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Fail to load/parse spotlights configuration.");
                _telemetryService.RecordException(e);
            }
            return null;
        }

        /// <summary>
        /// A null parse result is not cached, because ??= leaves _configuration null. The next call
        /// therefore parses the resource again.
        /// </summary>
        public bool TryLoadConfiguration(out SpotLightRoot configuration)
        {
            lock (_configLock)
            {
                _configuration ??= ParseConfiguration();
                configuration = _configuration;
                return configuration is not null;
            }
        }

        private SpotLightRoot ParseConfiguration()
        {
            try
            {
                var jsonString = ResourceHelper.GetEmbeddedResource(Strings.SpotlightJsonEmbededResourceName);

                if (string.IsNullOrEmpty(jsonString))
                {
                    _logger.LogWarning("Spotlight configuration is empty");
                    return null;
                }

                // Only deserialization happens here, so WriteIndented and the null-ignore
                // condition have no effect. Property names match case-insensitively, and enums are
                // read from their string names.
                var options = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    AllowTrailingCommas = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    WriteIndented = true,
                    PropertyNameCaseInsensitive = true,
                    Converters = { new JsonStringEnumConverter() }
                };

                return JsonSerializer.Deserialize<SpotLightRoot>(jsonString, options);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Fail to load/parse spotlights configuration.");
                _telemetryService.RecordException(e);
            }
            return null;
        }

        /// <summary>
        /// The tour applies only if it targets the current version and was not seen at that version
        /// or later. The last seen version must also be no newer than MaxPreviousVersion, and the
        /// trigger must match. Example: app 5.2.1, tour 5.2.1, last seen 5.1.0, MaxPreviousVersion
        /// 5.1.0 passes; last seen 5.1.5 fails.
        /// </summary>
        private bool CanShowSpotlight(SpotLightRoot spotlights, TriggerType triggerType)
        {
            var applicationVersion = ApplicationHelper.GetProductVersion().WithoutRevision();
            var spotlightVersion = spotlights.AppVersion.WithoutRevision();

            if (applicationVersion != spotlightVersion)
            {
                _logger.LogInformation($"Spotlight is not applicable : Current spotlight is not targeted to current application version | Spotlight tagated to version : {spotlightVersion} | Current app version : {applicationVersion}");
                return false;
            }

            var lastSeenVersion = _settingsManager.Settings.SpotlightSeenVersion.WithoutRevision();
            if (lastSeenVersion >= spotlightVersion)
            {
                _logger.LogInformation($"Spotlight is not applicable : Spotlight is already shown | Spotlight tagated to version : {spotlightVersion} | Last seen spotlight version : {lastSeenVersion}");
                return false;
            }

            if (spotlights.MaxPreviousVersion != null)
            {
                var maxPreviousVersion = spotlights.MaxPreviousVersion.WithoutRevision();
                if (lastSeenVersion > maxPreviousVersion)
                {
                    _logger.LogInformation($"Spotlight is not applicable : Updating from recent version |  spotlight Max Previous Version : {maxPreviousVersion} | Last seen spotlight version : {lastSeenVersion}");
                    return false;
                }
            }

            // A trigger mismatch is not logged here; LoadSpotlights logs it.
            if (triggerType != spotlights.TriggerType)
                return false;

            return true;
        }

        /// <summary>
        /// The wait blocks a thread-pool thread until Start is called. Since _isStarted stops a
        /// second automatic Start, a later Initialize only proceeds if Start is called again.
        /// </summary>
        public void Initialize(TriggerType triggerType = TriggerType.Automatic)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                var spotlights = LoadSpotlights(triggerType);
                if (spotlights is not null)
                {
                    _mainViewRendered.WaitOne();
                    StartSpotlight();
                }
            });
        }

        /// <summary>
        /// Must run on the display thread; StartSpotlight calls it through RunOnDisplayThreadAsync.
        /// </summary>
        private void InitializeUIAutomation()
        {
            var hWnd = WindowHelper.GetMainWindowHandle();
            _mainWindow = AutomationElement.FromHandle(hWnd);
        }

        /// <summary>
        /// Runs off the calling thread. If the main view is missing or no step can be shown,
        /// CurrentStep stays null and the spotlight is hidden again. Any exception also hides it
        /// and is recorded.
        /// </summary>
        private void StartSpotlight()
        {
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    _logger.LogInformation("Starting spotlight...");

                    IsSpotlightVisible = true;

                    await UIHelper.RunOnDisplayThreadAsync(() =>
                    {
                        InitializeUIAutomation();
                    });

                    if (await _mainWindow.HasElementAsync(MainView))
                    {
                        await MoveToNextSpotlightOrRoute();
                    }

                    if (CurrentStep == null)
                    {
                        _logger.LogInformation("Current step is null. So, Hiding spotlight ");
                        IsSpotlightVisible = false;
                    }
                }
                catch (Exception e)
                {
                    IsSpotlightVisible = false;
                    _logger.LogWarning(e, "error starting feature spotlight");
                    _telemetryService.RecordException(e);
                }
            });
        }

        /// <summary>
        /// Steps to the next spotlight of the top route, otherwise moves on to another route.
        /// Example: with two spotlights and index 0 it shows the second; at index 1 the check 2
        /// &lt; 2 fails and MoveToNextRoute runs.
        /// </summary>
        private async Task<bool> MoveNext()
        {
            if (_routeStack.Count == 0)
                return false;

            // Try moving within the current route
            if (_routeStack.TryPeek(out var currentRoute))
            {
                if (currentRoute.Route.Spotlights != null && (currentRoute.SpotlightIndex + 1) < currentRoute.Route.Spotlights.Count())
                {
                    currentRoute.SpotlightIndex++;
                    CurrentStep = currentRoute.Route.Spotlights[currentRoute.SpotlightIndex];
                    return true;
                }
            }
            
            // If no next spotlight is available, filter to get the next available route.
            return await MoveToNextRoute();
        }

        /// <summary>
        /// Depth-first walk. If the top route is entitled and has an unvisited child, that child is
        /// pushed, navigated to and shown; otherwise the top is popped and its parent tried.
        /// Example: a root with children A and B visits A, then B. After B the root's RouteIndex
        /// equals 2, so it is popped, the stack empties and the tour ends.
        /// </summary>
        private async Task<bool> MoveToNextRoute()
        {
            while (_routeStack.Count > 0)
            {
                if (_routeStack.TryPeek(out var test))
                {
                    if (_userAccountService.HasAccess(test.Route.Entitlement) 
                        && test.Route.Routes is not null
                        && test.RouteIndex < test.Route.Routes.Count())
                    {
                        // Post-increment takes the child at the current index and moves the
                        // parent's pointer past it before the child is pushed.
                        var nextRoute = test.Route.Routes[test.RouteIndex++];
                        _routeStack.Push(new NavigationRoutePointer()
                        {
                            Route = nextRoute,
                            SpotlightIndex = -1,
                            RouteIndex = 0
                        });
                        // Navigation runs before the child's entitlement is checked. An unentitled
                        // child is still navigated to, then skipped by MoveToNextSpotlightOrRoute
                        // along with its subtree.
                        await Navigate(nextRoute).ConfigureAwait(false);
                        return await MoveToNextSpotlightOrRoute();
                    }
                    // Reached when the route has no access or all its children are visited. A
                    // route without access never gives up its children.
                    _routeStack.TryPop(out var popedRoute);
                }
            }
            CurrentStep = null;
            return false;
        }

        // Move to next spotlight or route -> based on user entitlement
        private async Task<bool> MoveToNextSpotlightOrRoute()
        {
            // Called when a route has just become the top. An entitled route with spotlights
            // starts at its first one. If that target cannot be positioned, false is returned
            // rather than moving on.
            if (_routeStack.TryPeek(out var route))
            {
                if (_userAccountService.HasAccess(route.Route.Entitlement) 
                    && route.Route.Spotlights != null  
                    && route.Route.Spotlights.Count() > 0)
                {
                    route.SpotlightIndex = 0;
                    CurrentStep = route.Route.Spotlights[0];
                    return await SetSpotlightPosition().ConfigureAwait(false);
                }
            }
            return await MoveToNextRoute();
        }

        private void NavigateModule(string elementName)
        {
            // Only names that parse as a ScreenType switch module; any other name does nothing.
            if (Enum.TryParse<ScreenType>(elementName, out var screenType))
            {
                _aggregator.GetEvent<SelectedModuleEvent>().Publish(screenType);
            }
        }

        /// <summary>
        /// Finds the tab control by automation id through UI Automation on a pool thread and
        /// selects the named item. It does nothing when the name is empty or the control is not
        /// found.
        /// </summary>
        private async Task NavigateTab(string elementName, string parentTabName)
        {
            await System.Threading.Tasks.Task.Run(async () =>
            {
                if (!string.IsNullOrEmpty(elementName))
                {
                    var tabControl = await _mainWindow.FindChildElementByIdAsync(parentTabName);
                    tabControl?.SelectItem(elementName);
                }
            });
        }

        /// <summary>
        /// Runs after the narration delay and reads CurrentStep at that moment. If the user has
        /// moved on within those seconds, the newer step is read. Errors are only logged.
        /// </summary>
        private void NarrateSpotlight()
        {
            try
            {
                if (CurrentStep == null)
                {
                    _logger.LogWarning("CurrentStep is empty");
                    return;
                }

                string spotlightMessage = ResourceHelper.GetLocalizedResource<string>(CurrentStep.DescriptionTextKey).ToPlainText();

                _narratorService.RaiseStatusTextUpdateForNarrator(spotlightMessage);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Unable to narrate spotlight");
            }
        }

        /// <summary>
        /// Element types other than Menu and TabItem cause no navigation.
        /// </summary>
        private async Task Navigate(NavigationRoute route)
        {
            switch (route.Type)
            {
                case ElementType.Menu:
                    NavigateModule(route.ElementName);
                    break;
                case ElementType.TabItem:
                    await NavigateTab(route.ElementName, route.ParentElementName);
                    break;
            }

            if (route.Spotlights != null)
            {
                // The popup stays closed until SetSpotlightPosition opens it again for this
                // route's step.
                ShowSpotLightPopup = false;
            }
        }
    }
}
