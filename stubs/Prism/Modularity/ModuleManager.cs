// Stand-in for Prism's IModuleManager and module loading: start-up modules at once, on-demand ones by name, dependencies first.
using System;
using System.Linq;
using Prism.Ioc;

namespace Prism.Modularity
{
    public interface IModuleManager
    {
        /// <summary>
        /// Loads the named module (and the modules it depends on) unless it is loaded already.
        /// </summary>
        void LoadModule(string moduleName);
    }

    internal sealed class ModuleManager : IModuleManager
    {
        private readonly IModuleCatalog _catalog;
        private readonly IContainerExtension _container;
        private readonly object _lock = new object();

        public ModuleManager(IModuleCatalog catalog, IContainerExtension container)
        {
            _catalog = catalog;
            _container = container;
        }

        /// <summary>
        /// Fills the catalog, then loads the WhenAvailable modules in catalog order.
        /// </summary>
        public void Run()
        {
            _catalog.Initialize();
            foreach (IModuleInfo module in _catalog.Modules.Where(m => m.InitializationMode == InitializationMode.WhenAvailable))
            {
                Load(module);
            }
        }

        public void LoadModule(string moduleName)
        {
            Load(Find(moduleName));
        }

        private IModuleInfo Find(string moduleName)
        {
            return _catalog.Modules.FirstOrDefault(m => m.ModuleName == moduleName)
                ?? throw new InvalidOperationException($"The module '{moduleName}' is not in the module catalog.");
        }

        private void Load(IModuleInfo moduleInfo)
        {
            lock (_lock)
            {
                if (moduleInfo.State != ModuleState.NotStarted)
                {
                    return;
                }

                moduleInfo.State = ModuleState.Initializing;
                try
                {
                    foreach (string dependency in moduleInfo.DependsOn)
                    {
                        Load(Find(dependency));
                    }

                    Type moduleType = Type.GetType(moduleInfo.ModuleType, true);
                    IModule module = (IModule)_container.Resolve(moduleType);
                    module.RegisterTypes(_container);
                    module.OnInitialized(_container);
                    moduleInfo.State = ModuleState.Initialized;
                }
                catch
                {
                    moduleInfo.State = ModuleState.NotStarted;
                    throw;
                }
            }
        }
    }
}
