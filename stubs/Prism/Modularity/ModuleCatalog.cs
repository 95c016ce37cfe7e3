// Stand-in for Prism's IModuleCatalog and ModuleCatalog: the list of modules, filled by Initialize.
using System;
using System.Collections.Generic;

namespace Prism.Modularity
{
    public interface IModuleCatalog
    {
        IEnumerable<IModuleInfo> Modules { get; }

        /// <summary>
        /// Fills the catalog; called once when the modules are about to load.
        /// </summary>
        void Initialize();

        IModuleCatalog AddModule(IModuleInfo moduleInfo);
    }

    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<IModuleInfo> _modules = new List<IModuleInfo>();

        public IEnumerable<IModuleInfo> Modules => _modules.ToArray();

        public virtual void Initialize()
        {
        }

        public IModuleCatalog AddModule(IModuleInfo moduleInfo)
        {
            _modules.Add(moduleInfo ?? throw new ArgumentNullException(nameof(moduleInfo)));
            return this;
        }

        /// <summary>
        /// Adds the module T under its type name.
        /// </summary>
        public ModuleCatalog AddModule<T>(InitializationMode mode = InitializationMode.WhenAvailable)
            where T : IModule
        {
            AddModule(new ModuleInfo(typeof(T), mode));
            return this;
        }
    }
}
