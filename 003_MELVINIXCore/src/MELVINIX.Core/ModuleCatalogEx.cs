using MELVINIX.Core.Modules.Orchestrator;
using MELVINIX.Core.Modules.ThreatProtection;
using CyviNor.Modules.Account;
using CyviNor.Modules.Browser;
using CyviNor.Modules.Home;
using CyviNor.Modules.Info;
using CyviNor.Modules.Locations;
using CyviNor.Modules.Settings;
using CyviNor.Modules.SecurityTools;
using CyviNor.Modules.Main;
using CyviNor.Modules.Updates;

using Prism.Modularity;
using CyviNor.Modules.Login;

namespace MELVINIX.Core
{
    /// <summary>
    /// Provides an implementation of the IModuleCatalog for modules defined in the application.
    /// </summary>
    public class ModuleCatalogEx : ModuleCatalog
    {
        /// <summary>
        ///     This must be const and only have the base modules  
        ///     All dependent modules should not be added or will crash during module initialization 
        ///     because they will be added in the base modules which results in modules being initialized multiple times and 
        ///     in the wrong order.  
        /// </summary>
        /// <remarks>
        /// Remember when deciding whether a new Module should be added here or in the base modules:
        /// InitializationMode:
        ///     Secondary initialization occurs on a background thread, which forces the initializeOnDemand tag to be false. 
        ///     When InitializationMode.WhenAvailable is used, the module is loaded on a background thread, but the module is initialized on the main application thread when ConfigureModuleCatalog is complete. 
        ///     InitializationMode.OnDemand does not load or initialize the module until a user requests it using an on-demand download request.
        /// </remarks>
        public override void Initialize()
        {
            this.AddModule<AppUpdateModule>();
            
            this.AddModule<LoginModule>();
            

            // The order here is very important, MainModule needs to startup first so that 
            // the corresponding view that this module listens to is rendered  
            this.AddModule<MainModule>();
            this.AddModule<HomeModule>();
            this.AddModule<LocationsModule>();
            this.AddModule<BrowserModule>();

            // init this module so that it activates and opens its connection to the tp windows service
            this.AddModule<ThreatProtectionModule>(InitializationMode.OnDemand);

            this.AddModule<SecurityToolsModule>();
            this.AddModule<SettingsModule>();
            this.AddModule<InfoModule>();
            this.AddModule<AccountModule>();

            // init this module so that it activates and opens its connection to the orchestrator service
            this.AddModule<OrchestratorModule>(InitializationMode.OnDemand);
        }
    }
}
