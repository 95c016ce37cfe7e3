/*
 * Adds the information screen to the shell by announcing it over the event aggregator. Prism calls
 * RegisterTypes first, so OnInitialized can resolve InfoView. It then pairs that view with the
 * TabIconInfo style, a ScreenType.Information id and a display name, and publishes the bundle as a
 * ModuleRegistrationEvent.
 */
using CyviNor.Dtos;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Modules.Info.Views;
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using CyviNor.Modules.Info.ViewModels;

namespace CyviNor.Modules.Info
{
    public class InfoModule : IModule
    {
        public InfoModule(IEventAggregator agg)
        {
            this.Aggregator = agg;
        }

        private IEventAggregator Aggregator { get; set; }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Resolve a single instance of our Information View
            InfoView infoView = containerProvider.Resolve<InfoView>();

            // retreive the icon style for Info icon
            Style style = (Application.Current.Resources["TabIconInfo"] as Style);

            // IconStyle ends up null when the TabIconInfo resource is missing or is not a Style,
            // because of the as cast.
            ModuleRegistration infoModuleRegistration = new ModuleRegistration
            {
                Id = ScreenType.Information,
                Name = "Information",
                View = infoView,
                IconStyle = style,
            };

            // Register our module's present data
            Aggregator.GetEvent<ModuleRegistrationEvent>().Publish(infoModuleRegistration);
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.Register<InfoView>();
            containerRegistry.Register<InfoViewModel>();
        }
    }
}
