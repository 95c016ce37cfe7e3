/*
 * Prism module for the login area. It registers no types; it keeps only the event aggregator it is
 * constructed with and the container provider passed to it on initialization.
 */
using CyviNor.Controls;
using Prism.DryIoc;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;

namespace CyviNor.Modules.Login
{
    public class LoginModule : IModule
    {
        public LoginModule(IEventAggregator agg)
        {
            Aggregator = agg;
        }

        // Container for later references
        private IContainerProvider Container { get; set; }

        private IEventAggregator Aggregator { get; set; }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            Container = containerProvider;
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
