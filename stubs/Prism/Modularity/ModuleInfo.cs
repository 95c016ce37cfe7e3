// Stand-in for Prism's module descriptions: IModuleInfo, ModuleInfo, ModuleState, InitializationMode.
using System;
using System.Collections.ObjectModel;

namespace Prism.Modularity
{
    public enum InitializationMode
    {
        /// <summary>Loaded when the application starts.</summary>
        WhenAvailable,

        /// <summary>Loaded only through IModuleManager.LoadModule.</summary>
        OnDemand
    }

    public enum ModuleState
    {
        NotStarted,
        Initializing,
        Initialized
    }

    public interface IModuleInfo
    {
        string ModuleName { get; set; }

        /// <summary>
        /// The module's assembly-qualified type name.
        /// </summary>
        string ModuleType { get; set; }

        InitializationMode InitializationMode { get; set; }

        ModuleState State { get; set; }

        /// <summary>
        /// Names of the modules to load before this one.
        /// </summary>
        Collection<string> DependsOn { get; set; }
    }

    public class ModuleInfo : IModuleInfo
    {
        public ModuleInfo()
        {
        }

        public ModuleInfo(Type moduleType, InitializationMode initializationMode)
        {
            ModuleName = moduleType.Name;
            ModuleType = moduleType.AssemblyQualifiedName;
            InitializationMode = initializationMode;
        }

        public string ModuleName { get; set; }

        public string ModuleType { get; set; }

        public InitializationMode InitializationMode { get; set; }

        public ModuleState State { get; set; }

        public Collection<string> DependsOn { get; set; } = new Collection<string>();
    }
}
