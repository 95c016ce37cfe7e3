using MELVINIX.Common.Helpers;
using MELVINIX.Orchestrator.Core.Client;
using MELVINIX.Orchestrator.Core.Factories;
using MELVINIX.Orchestrator.Core.Services;
using Microsoft.Extensions.Logging;
using Prism.Ioc;
using Prism.Modularity;

namespace MELVINIX.Core.Modules.Orchestrator
{
    /// <summary>
    /// Module for registering orchestrator services and dependencies
    /// Self-contained module that follows MELVINIX modular architecture patterns
    /// </summary>
    public class OrchestratorModule : IModule
    {
        /// <summary>
        /// Registers orchestrator types in the container
        /// Follows MELVINIX services module pattern
        /// </summary>
        /// <param name="containerRegistry">Container registry to add types to</param>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Core orchestrator services
            containerRegistry.RegisterSingleton<OrchestratorCommandFactory>();
            // Singletons, so every consumer resolves the same instance and any state it holds is
            // shared.
            containerRegistry.RegisterSingleton<OrchestratorProcessManager>();
            containerRegistry.RegisterSingleton<OrchestratorHealthMonitor>();

            // **Orchestrator Layer services**
            containerRegistry.RegisterSingleton<ProductStatusHandler>();
            containerRegistry.RegisterSingleton<ProductOperationExecutor>();
        }

        /// <summary>
        /// Initialization method called after all types are registered
        /// </summary>
        /// <param name="containerProvider">Container provider for resolving types</param>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // OnInitialized runs after RegisterTypes. ILoggerProvider is not registered here, so
            // another module or the host must supply it.
            var loggerProvider = containerProvider.Resolve<ILoggerProvider>();
            var logger = loggerProvider.CreateLogger("OrchestratorModule");

            logger.LogInformation("Orchestrator module initialized - services registered and ready");
        }
    }
}
