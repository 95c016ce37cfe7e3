using MELVINIX.Core.Modules.Orchestrator;
using MELVINIX.Orchestrator.Core.Services;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Models;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Services;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace MELVINIX.Core.Modules
{
    /// <summary>
    /// Modular loader for managed products (ThreatProtection).
    /// Configures module dependencies and loads managed products when the user's product access changes.
    /// 
    /// Workflow:
    /// 1. Configures module dependencies DYNAMICALLY from code
    /// 2. Defines entitlement-to-module mappings
    /// 3. When product access changes, loads modules with their configured dependencies
    /// 4. Hides the menu items of modules that are loaded but no longer entitled
    /// 5. Starts entitlement management once the update check has completed
    /// 
    /// Architecture:
    /// - Core knows generic product/entitlement concepts
    /// - Dependencies are configured in ModuleCatalog by this loader
    /// - Core locates and initializes modules that are already registered
    /// </summary>
    public class ManagedProductModuleLoader : IDisposable
    {
        private readonly IModuleManager _moduleManager;
        private readonly IModuleCatalog _moduleCatalog;
        private readonly UserAccountService _userAccountService;
        private readonly IContainerProvider _containerProvider;
        private readonly IEventAggregator _eventAggregator;
        private readonly ILogger _logger;
        private readonly ModuleManager _uiModuleManager;
        private bool _disposed = false;
        private readonly SemaphoreSlim _loadSemaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _updateCheckSemaphore = new SemaphoreSlim(0, 1); // Starts locked
        private CancellationTokenSource _updateCheckCancellationSource;
        #region Hard Dependencies Configuration

        /// <summary>
        /// Module configurations defining which modules should load per ProductAccess entitlement.
        /// Entitlement-driven: Any entitlement in registry automatically loads configured modules.
        /// 
        /// Pattern: Entitlement flags (enum) → Module info lists
        /// 
        /// How it works:
        /// - Each entitlement key maps to a list of ModuleInfo
        /// - Runtime checks: if (userAccess.HasFlag(requiredAccess)) - entitlement is active
        /// - Example: User with ThreatProtection → Loads the Orchestrator module and the ThreatProtection module
        /// 
        /// Benefit: No network calls to determine which modules to load - local decision.
        /// </summary>
        private static readonly Dictionary<ProductAccess, List<ModuleInfo>> ModuleConfigurations = new Dictionary<ProductAccess, List<ModuleInfo>>
        {
            {
                ProductAccess.WebProtection,
                new List<ModuleInfo>
                {
                    new ModuleInfo
                    {
                        ModuleName = "OrchestratorModule",
                    },
                    new ModuleInfo
                    {
                        ModuleName = "ThreatProtectionModule",
                        DependsOn = new Collection<string> { "OrchestratorModule" }
                    }
                }
            },
        };

        #endregion

        public ManagedProductModuleLoader(
            IModuleManager moduleManager,
            IModuleCatalog moduleCatalog,
            UserAccountService userAccountService,
            IContainerProvider containerProvider,
            IEventAggregator eventAggregator,
            ILoggerProvider loggerProvider,
            ModuleManager uiModuleManager)
        {
            _moduleManager = moduleManager ?? throw new ArgumentNullException(nameof(moduleManager));
            _moduleCatalog = moduleCatalog ?? throw new ArgumentNullException(nameof(moduleCatalog));
            _userAccountService = userAccountService ?? throw new ArgumentNullException(nameof(userAccountService));
            _containerProvider = containerProvider ?? throw new ArgumentNullException(nameof(containerProvider));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            _uiModuleManager = uiModuleManager ?? throw new ArgumentNullException(nameof(uiModuleManager));
            _logger = loggerProvider.CreateLogger(nameof(ManagedProductModuleLoader));

            _updateCheckCancellationSource = new CancellationTokenSource();

            _logger.LogInformation("ManagedProductModuleLoader initialized - subscribing to events");

            // Subscribe to events to handle module loading
            _userAccountService.ProductAccessChanged += OnProductAccessChanged;
            _eventAggregator.GetEvent<PubSubEvent<UpdateCheckOutcome>>().Subscribe(OnUpdateCheckCompleted);
        }

        /// <summary>
        /// Cleanup method to unsubscribe from events
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _userAccountService.ProductAccessChanged -= OnProductAccessChanged;

            _updateCheckCancellationSource?.Cancel();
            _updateCheckCancellationSource?.Dispose();
            _updateCheckSemaphore?.Dispose();
            _loadSemaphore?.Dispose();

            _disposed = true;

            _logger.LogInformation("ManagedProductModuleLoader disposed");
        }

        #region Event Handlers

        /// <summary>
        /// Handles product access changes of the logged-in user
        /// </summary>
        private async void OnProductAccessChanged( object sender, ProductAccess productAccess )
        {
            if (_userAccountService?.User == null)
            {
                _logger.LogInformation("No user logged-in. Ignoring ProductAccessChanged event");
                return;
            }

            _logger.LogInformation("ProductAccessChanged event received - ProductAccess: {ProductAccess}", productAccess);

            // Serialize all product load/unload operations so they execute one at a time.
            await _loadSemaphore.WaitAsync();
            try
            {
                // Iterate through all entitlement configurations
                foreach (var kvp in ModuleConfigurations)
                {
                    var requiredAccess = kvp.Key;
                    var modulesToLoad = kvp.Value;

                    if (productAccess.HasFlag(requiredAccess))
                    {
                        _logger.LogInformation("User has {RequiredAccess} entitlement - configuring and loading associated modules", requiredAccess);

                        // Configure module dependencies in ModuleCatalog BEFORE loading
                        ConfigureModuleDependencies(modulesToLoad);

                        // Load modules in order
                        LoadOnDemandModulesInOrder(modulesToLoad);
                    }
                    else
                    {
                        _logger.LogDebug("User does not have {RequiredAccess} entitlement - skipping module loading", requiredAccess);

                        // Find the matching module from the module catalog that is currently loaded
                        foreach (ModuleInfo module in modulesToLoad)
                        {
                            IModuleInfo currentModule = _moduleCatalog.Modules.FirstOrDefault(m => m.ModuleName == module.ModuleName);
                            if (currentModule?.State == ModuleState.Initialized)
                            {
                                _logger.LogInformation("User does not have {RequiredAccess} entitlement but the module {module} is loaded", requiredAccess, module.ModuleName);

                                // Get matching UI module by module name
                                var uiModule = _uiModuleManager.GetModule( currentModule.ModuleName );
                                if (uiModule != null)
                                {
                                    _logger.LogInformation("Hiding the menu item for the module {module}({screen})", module.ModuleName, uiModule.Name);

                                    // Hide the menu item
                                    _uiModuleManager.SetModuleMenuItemState(uiModule.Id, isVisible: false, isEnabled: true);

                                    // If this module was selected, navigate to home screen
                                    if (uiModule.IsSelected)
                                    {
                                        _eventAggregator.GetEvent<SelectedModuleEvent>().Publish(ScreenType.Home);
                                    }
                                }
                            }
                        }
                    }
                }

                // Once the orchestrator module is loaded, start entitlement management
                // after the update check has completed.
                var orchestratorModule = _moduleCatalog.Modules.FirstOrDefault( m => m.ModuleName == "OrchestratorModule" );
                if (orchestratorModule?.State == ModuleState.Initialized)
                {
                    _logger.LogInformation("Waiting for MELVINIX update check to complete before starting entitlement management (semaphore count: {Count})", _updateCheckSemaphore.CurrentCount);

                    // Block until MELVINIX update check completes (with cancellation support for app shutdown)
                    try
                    {
                        await _updateCheckSemaphore.WaitAsync(_updateCheckCancellationSource.Token);
                        // Keep the gate open for later product access changes
                        _updateCheckSemaphore.Release();
                        _logger.LogInformation("Update check gate opened - checking for TP ForceUpdateCheck flag");

                        // Resolve WebProtectionConfiguration to check for force update
                        var webProtectionConfig = _containerProvider.Resolve<WebProtectionConfiguration>();
                        var tpUpdateInfo = await webProtectionConfig.CheckForceUpdateAsync(_updateCheckCancellationSource.Token); // force check

                        // Build productContexts dictionary with WebProtection context if update available
                        var productContexts = new Dictionary<ProductAccess, IProductContext>();

                        if (tpUpdateInfo.UpdateAvailable)
                        {
                            productContexts[ProductAccess.WebProtection] = tpUpdateInfo;
                            _logger.LogInformation("Added WebProtection context to product contexts dictionary");
                        }

                        _logger.LogInformation("Starting entitlement management with {Count} product contexts", productContexts.Count);

                        // Start unified async entitlement management (returns immediately)
                        var managedProductService = _containerProvider.Resolve<IManagedProductService>();
                        managedProductService.StartUserEntitlementManagementAsync(productContexts);

                        _logger.LogInformation("Entitlement management started successfully");
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogInformation("Update check wait cancelled - loader is disposing");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to start entitlement management");
                    }
                }
                else
                {
                    _logger.LogWarning("Entitlement management not started as orchestrator module is not initialized. Current state: {State}", orchestratorModule?.State);
                }
            }
            finally
            {
                if (!_disposed)
                {
                    _loadSemaphore.Release();
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Configures module dependencies in the ModuleCatalog based on ModuleConfigurations.
        /// This is called before loading modules.
        /// Dependencies are configured DYNAMICALLY from code - not from DLL scanning.
        /// </summary>
        private void ConfigureModuleDependencies(List<ModuleInfo> moduleInfos)
        {
            _logger.LogInformation("Configuring module dependencies in ModuleCatalog");

            foreach ( var moduleInfo in moduleInfos )
            {
                // Find the module in the catalog with OnDemand mode and update DependsOn
                IModuleInfo moduleInOnDemandCatalog = _moduleCatalog.Modules
                    .FirstOrDefault( m => m.ModuleName == moduleInfo.ModuleName && m.InitializationMode == InitializationMode.OnDemand );

                if (moduleInOnDemandCatalog == null)
                {
                    _logger.LogWarning("Module {ModuleName} not found in catalog - cannot configure dependencies. Ensure module is registered in ModuleCatalogEx.Initialize()", moduleInfo.ModuleName);
                    continue;
                }


                // Clear existing dependencies and set new ones from ModuleConfigurations
                moduleInOnDemandCatalog.DependsOn.Clear();
                foreach (string dependency in moduleInfo.DependsOn)
                {
                    if (!moduleInOnDemandCatalog.DependsOn.Contains(dependency))
                    {
                        moduleInOnDemandCatalog.DependsOn.Add(dependency);
                        _logger.LogInformation("Configured dependency: {ModuleName} depends on {DependencyName}", moduleInfo.ModuleName, dependency);
                    }
                }

                // Validate that all dependencies exist in the catalog
                foreach (string dependency in moduleInOnDemandCatalog.DependsOn)
                {
                    if ( !_moduleCatalog.Modules.Any( m => m.ModuleName == dependency ) )
                    {
                        _logger.LogError("Module {ModuleName} depends on {DependencyName}, but {DependencyName} is not registered in ModuleCatalog", moduleInfo.ModuleName, dependency, dependency);
                    }
                }
            }

            _logger.LogInformation("Module dependency configuration completed");
        }

        /// <summary>
        /// Loads modules in order, respecting their dependencies.
        /// Prism's LoadModule() automatically loads dependencies first.
        /// </summary>
        private void LoadOnDemandModulesInOrder(List<ModuleInfo> moduleInfos)
        {
            _logger.LogInformation("Loading {Count} modules in order", moduleInfos.Count);

            foreach ( var moduleInfo in moduleInfos )
            {
                // Find the OnDemand module in the catalog - same item that was configured in ConfigureModuleDependencies
                IModuleInfo moduleInCatalog = _moduleCatalog.Modules
                    .FirstOrDefault( m => m.ModuleName == moduleInfo.ModuleName && m.InitializationMode == InitializationMode.OnDemand );

                if (moduleInCatalog == null)
                {
                    _logger.LogWarning("Module {ModuleName} not found in catalog or not configured for on-demand loading", moduleInfo.ModuleName);
                    continue;
                }

                // Find matching ui module
                var existingUIModule = _uiModuleManager.GetModule( moduleInCatalog.ModuleName );

                // Check if module is already loaded
                if (moduleInCatalog.State == ModuleState.Initialized)
                {
                    _logger.LogDebug("Module {ModuleName} already loaded - skipping", moduleInfo.ModuleName);
                    if (existingUIModule != null)
                    {
                        _logger.LogInformation( "Setting visibility the menu item for the module {module}({screen})", moduleInfo.ModuleName, existingUIModule.Name );
                        _uiModuleManager.SetModuleMenuItemState( existingUIModule.Id);
                    }
                    continue;
                }

                try
                {
                    // Log the dependencies that will be loaded
                    string dependencies = moduleInfo.DependsOn.Count > 0
                 ? string.Join(", ", moduleInfo.DependsOn)
                 : "None";

                    _logger.LogInformation("Loading module {ModuleName} (Dependencies: {Dependencies})", moduleInfo.ModuleName, dependencies);

                    // Load the module (Prism automatically loads dependencies)
                    _moduleManager.LoadModule(moduleInfo.ModuleName);

                    _logger.LogInformation("Module {ModuleName} loaded successfully", moduleInfo.ModuleName);
                }
                catch (Exception ex)
                {
                    var loadedModules = _moduleCatalog.Modules.Where( m => m.State == ModuleState.Initialized ).Select( m => m.ModuleName );
                    _logger.LogError(ex, "Failed to load module {ModuleName}. Dependencies: {Dependencies}, Loaded modules: {LoadedModules}", moduleInfo.ModuleName, String.Join(", ", moduleInfo.DependsOn), String.Join(", ", loadedModules));
                }
            }

            var loadedModuleCount = _moduleCatalog.Modules.Count( m => m.State == ModuleState.Initialized );
            _logger.LogInformation("Module loading sequence completed - {LoadedCount} modules loaded", loadedModuleCount );
        }

        /// <summary>
        /// Handles the update check completed event to release the semaphore and allow entitlement management to proceed
        /// </summary>
        private void OnUpdateCheckCompleted( UpdateCheckOutcome outcome )
        {
            _logger.LogInformation("Received UpdateCheckCompleted event with outcome: {Outcome} (semaphore count: {Count})", outcome, _updateCheckSemaphore.CurrentCount);

            // Check if user accepted update - if so, don't proceed with entitlement management
            // MELVINIX is restarting, and entitlement management will happen on next launch
            if (outcome == UpdateCheckOutcome.UserAccepted)
            {
                _logger.LogInformation("User accepted MELVINIX update - managed product check will be performed when the MELVINIX app restarts on update");
                // Don't release the semaphore - entitlement management won't happen
                return;
            }

            // Release semaphore to allow entitlement management to proceed
            // Use try-catch to handle SemaphoreFullException if semaphore is already at max count
            try
            {
                _updateCheckSemaphore.Release();
                _logger.LogInformation("Update check gate released successfully (semaphore count: {Count})", _updateCheckSemaphore.CurrentCount);
            }
            catch (SemaphoreFullException)
            {
                _logger.LogWarning("Failed to release semaphore - already at maximum count (duplicate release attempt)");
            }
        }

        #endregion
    }
}
