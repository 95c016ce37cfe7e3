namespace CyviNor.Modules.Settings
{
    using System.Windows;
    using CyviNor.Enums;
    using CyviNor.Dtos;
    using CyviNor.Events;
    using CyviNor.Modules.Settings.Views;
    using Prism.Events;
    using Prism.Ioc;
    using Prism.Modularity;
    using Prism.Regions;

    /// <summary>
    /// Represents a module during initialization of the settings tab.
    /// </summary>
    public class SettingsModule : IModule
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsModule"/> class.
        /// </summary>
        /// <param name="agg">The aggregate event object.</param>
        public SettingsModule(IEventAggregator agg)
        {
            this.Aggregator = agg;
        }

        /// <summary>
        /// The regions of the settings tabs (SettingsView).
        /// </summary>
        public const string ApplicationSettingsRegion = "ApplicationSettingsRegion";
        public const string ConnectionSettingsRegion = "ConnectionSettingsRegion";
        public const string ProtocolSettingsRegion = "ProtocolSettingsRegion";
        public const string NetworkSecurityRegion = "NetworkSecurityRegion";
        public const string SplitTunnelingRegion = "SplitTunnelingRegion";

        private IEventAggregator Aggregator { get; set; }

        /// <summary>
        /// Initializes the tab and content of the settings screen.
        /// </summary>
        /// <param name="containerProvider">The container provider.</param>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            SettingsView settingsView = containerProvider.Resolve<SettingsView>();
            var iconStyle = Application.Current.Resources["TabIconSettings"] as Style;
            ModuleRegistration moduleRegistration = new ModuleRegistration
            {
                Id = ScreenType.Settings,
                Name = "Settings",
                View = settingsView,
                IconStyle = iconStyle,
            };
            this.Aggregator.GetEvent<ModuleRegistrationEvent>().Publish(moduleRegistration);

            // Each settings tab holds a region: open its page there by navigation.
            IRegionManager regionManager = containerProvider.Resolve<IRegionManager>();
            RegionManager.SetRegionManager(settingsView, regionManager);
            regionManager.RequestNavigate(ApplicationSettingsRegion, nameof(ApplicationSettingsView), null);
            regionManager.RequestNavigate(ConnectionSettingsRegion, nameof(ConnectionSettingsView), null);
            regionManager.RequestNavigate(ProtocolSettingsRegion, nameof(ProtocolSettingsView), null);
            regionManager.RequestNavigate(NetworkSecurityRegion, nameof(NetworkSecurityView), null);
            regionManager.RequestNavigate(SplitTunnelingRegion, nameof(SplitTunnelingView), null);
        }

        /// <summary>
        /// Registers the settings screen, its pages for navigation and the split tunnelling dialogs.
        /// </summary>
        /// <param name="containerRegistry">The container registry.</param>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.Register<SettingsView>();
            containerRegistry.RegisterForNavigation<ApplicationSettingsView>();
            containerRegistry.RegisterForNavigation<ConnectionSettingsView>();
            containerRegistry.RegisterForNavigation<ProtocolSettingsView>();
            containerRegistry.RegisterForNavigation<NetworkSecurityView>();
            containerRegistry.RegisterForNavigation<SplitTunnelingView>();
            containerRegistry.RegisterDialog<AddDomainView>();
            containerRegistry.RegisterDialog<AddApplicationView>();
            containerRegistry.RegisterDialog<AddWebApplicationView>();
            containerRegistry.RegisterDialog<RemoveWebApplicationView>();
        }
    }
}
