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
        }
    }
}
