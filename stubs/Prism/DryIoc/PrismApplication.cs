// Stand-in for Prism.DryIoc's PrismApplication: the WPF start sequence (container, Prism services, RegisterTypes, shell, modules); the container is Unity.Container.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Prism.DryIoc
{
    public abstract class PrismApplication : Application
    {
        private IContainerExtension _containerExtension;

        /// <summary>
        /// The application's container, set at start.
        /// </summary>
        public IContainerProvider Container => _containerExtension;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Initialize();
            OnInitialized();
        }

        /// <summary>
        /// Creates the container and the module catalog, registers Prism's services and the application's types,
        /// creates the shell as MainWindow, then loads the start-up modules.
        /// </summary>
        protected virtual void Initialize()
        {
            _containerExtension = new UnityContainerExtension();
            ContainerLocator.SetContainerExtension(() => _containerExtension);

            IModuleCatalog moduleCatalog = CreateModuleCatalog();
            ModuleManager moduleManager = new ModuleManager(moduleCatalog, _containerExtension);
            _containerExtension.RegisterInstance(typeof(IModuleCatalog), moduleCatalog);
            _containerExtension.RegisterInstance(typeof(IModuleManager), moduleManager);
            _containerExtension.RegisterInstance(typeof(IEventAggregator), new EventAggregator());
            _containerExtension.RegisterSingleton(typeof(IRegionManager), typeof(RegionManager));
            _containerExtension.RegisterSingleton(typeof(IDialogService), typeof(DialogService));

            RegisterTypes(_containerExtension);

            Window shell = CreateShell();
            if (shell != null)
            {
                ViewModelLocator.AutoWireIfUnset(shell);
                RegionManager.SetRegionManager(shell, _containerExtension.Resolve<IRegionManager>());
                MainWindow = shell;
            }

            moduleManager.Run();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract Window CreateShell();

        protected virtual IModuleCatalog CreateModuleCatalog()
        {
            return new ModuleCatalog();
        }

        /// <summary>
        /// Runs after the modules are loaded; shows the shell.
        /// </summary>
        protected virtual void OnInitialized()
        {
            MainWindow?.Show();
        }
    }
}
