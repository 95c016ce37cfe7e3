/*
 * When Prism initializes this module, it resolves the home view from the container and publishes
 * it as a module registration event, with a tab icon style and tooltip, for whichever part of the
 * app builds the screens. The module registers no types of its own.
 */
using System.Windows;
using MELVINIX.Assets;
using CyviNor.Dtos;
using CyviNor.Events;
using CyviNor.Modules.Home.Views;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;

namespace CyviNor.Modules.Home
{
    public class HomeModule : IModule
    {
        public HomeModule(IEventAggregator aggregator)
        {
            Aggregator = aggregator;
        }
        private IEventAggregator Aggregator { get; set; }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            var view = containerProvider.Resolve<HomeView>();
            // The `as` cast leaves the icon null if the resource is not a Style.
            var Icon = Application.Current.Resources["TabIconVpn"] as Style;

            var registration = new ModuleRegistration() { Id = Enums.ScreenType.Home, Name = "Home", View = view, IconStyle = Icon, ToolTip = Strings.VPNTooltip };
            Aggregator.GetEvent<ModuleRegistrationEvent>().Publish(registration);
        }

        public void RegisterTypes(IContainerRegistry containerRegistry) { }
    }
}
