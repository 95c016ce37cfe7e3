using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;

using MELVINIX.Core.Model;
using CyviNor.Dtos;
using CyviNor.Events;
using CyviNor.Modules.Locations.ViewModels;
using CyviNor.Modules.Locations.Views;
using CyviNor.ViewModels.Services;

using System.Windows;

namespace CyviNor.Modules.Locations
{
    public class LocationsModule : IModule
    {
        #region Constructor
        public LocationsModule(IEventAggregator agg)
        {
            Aggregator = agg;
        }
        #endregion

        #region Properties
        private IEventAggregator Aggregator { get; set; }
        #endregion

        #region IModule implementation

        public void OnInitialized(IContainerProvider containerProvider)
        {
            var view = containerProvider.Resolve<LocationsTabView>();

            var locationIcon = Application.Current.Resources["TabIconServer"] as Style;
            var locationsModule = new ModuleRegistration
            {
                Id = CyviNor.Enums.ScreenType.Servers,
                Name = "Locations",
                View = view,
                IconStyle = locationIcon
            };
            Aggregator.GetEvent<ModuleRegistrationEvent>().Publish(locationsModule);
            WireDedicatedIpTelemetryProvider(containerProvider);
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.Register<LocationsTabView>();
            containerRegistry.RegisterSingleton<LocationsTabViewModel>();
            containerRegistry.RegisterSingleton<DedicatedIpViewModel>();
            containerRegistry.RegisterSingleton<DoubleHopViewModel>();
        }

        #endregion

        // ReSharper disable TooManyDeclarations
        /// <summary>
        /// Wires for Dedicated IP telemetry so IP Count is reported in GeoLocation context. Only telemetry id: Locations module has
        /// a dependency on the <seealso cref="LocationService" /> to lookup a list of locations for a datacenter Id. DedicatedIp is an augmented
        /// version of a LocationEntity. Breaking the dependency between the two services reduces complexity and eliminates the possiblity of a
        /// circular dependency.
        /// </summary>
        /// <param name="containerProvider">provider for resolving objects.</param>
        private static void WireDedicatedIpTelemetryProvider(IContainerProvider containerProvider)
        {
            var telemetryConfiguration = containerProvider.Resolve<SentryTelemetryConfiguration>();
            var locationService = containerProvider.Resolve<LocationService>();

            telemetryConfiguration.DedicatedIpCountProvider = () => locationService.DedicatedIpCountIfKnown;
        }
    }
}
