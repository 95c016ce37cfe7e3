/*
 * Prism module that adds the account tab. Prism calls RegisterTypes to put the view and view model
 * in the container, and then calls OnInitialized. OnInitialized resolves the view, looks up the
 * TabIconAccount style and publishes a ModuleRegistration event so the subscriber that builds the
 * tabs can add the tab.
 */
using CyviNor.Common.Extensions;
using CyviNor.Events;
using CyviNor.Enums;
using CyviNor.Modules.Account.Views;
using CyviNor.Modules.Account.ViewModels;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using System.Windows;
using CyviNor.Dtos;

namespace CyviNor.Modules.Account
{
    public class AccountModule : IModule
    {
        #region Constructors
        public AccountModule(IEventAggregator agg)
        {
            Aggregator = agg;
        }
        #endregion

        #region Properties
        private IEventAggregator Aggregator
        {
            get;
            set;
        }
        #endregion

        #region Public methods
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Register Account Tab
            var view = containerProvider.Resolve<AccountView>();
            // The cast uses as, so a missing or non-Style resource leaves IconStyle null instead
            // of throwing.
            var accountIconStyle = Application.Current.Resources["TabIconAccount"] as Style;
            var accountModule = new ModuleRegistration
            {
                Id = ScreenType.Account,
                Name = "Account",
                View = view,
                IconStyle = accountIconStyle
            };

            // Publish Module Registration for the registration of the account tab
            Aggregator.GetEvent<ModuleRegistrationEvent>().Publish(accountModule);
        }
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Registered as plain types, so each resolve creates a new instance.
            containerRegistry.Register<AccountView>();
            containerRegistry.Register<AccountViewModel>();
        }
        #endregion
    }
}
