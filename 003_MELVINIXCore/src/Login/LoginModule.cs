using DryIoc;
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
        private IContainer Container { get; set; }

        private IEventAggregator Aggregator { get; set; }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            Container = containerProvider.GetContainer();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
