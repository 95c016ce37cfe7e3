/*
 * Registers the secure browser screen with the shell when the module is initialized. It resolves
 * the browser view from the container, looks up the tab icon style in the application resources
 * and publishes a ModuleRegistration through the event aggregator, so any subscriber to
 * ModuleRegistrationEvent can add the screen. RegisterTypes adds no container registrations.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Prism.Ioc;
using Prism.Events;
using Prism.Modularity;
using UILib.Utils;
using CyviNor.Services;
using CyviNor.Controls;
using CyviNor.Dtos;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Common.Utils;
using CyviNorStrings = MELVINIX.Assets.Strings;
using Key = System.Windows.Input.Key;
using BrowserView = CyviNor.Modules.Browser.Views.BrowserView;

namespace CyviNor.Modules.Browser
{
    public class BrowserModule : IModule
    {
        #region Constructors
        /// <summary>
        /// The aggregator is stored only after Guard.Requires.NotNull has checked it, because
        /// OnInitialized publishes through it.
        /// </summary>
        public BrowserModule(IEventAggregator aggregator)
        {
            Guard.Requires.NotNull(aggregator, nameof(aggregator));
            Aggregator = aggregator;
        }
        #endregion

        #region Properties
        private IEventAggregator Aggregator { get; set; }
        #endregion

        #region IModule interface methods
        /// <summary>
        /// Initializer for the PRISM plugin.
        /// See: https://prismlibrary.com/
        /// </summary>
        /// <param name="containerProvider">
        /// See: https://prismlibrary.com/docs/dependency-injection.html
        /// See: https://prismlibrary.com/docs/dependency-injection/dryioc.html
        /// </param>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            BrowserView view = containerProvider.Resolve<BrowserView>();

            // A missing resource key or a resource that is not a Style yields null here, so
            // IconStyle may be null.
            Style iconStyle = Application.Current.Resources["TabIconBrowser"] as Style;

            // DisabledToolTipKey holds the name of the string resource property, which is its
            // lookup key, not the localized text.
            ModuleRegistration registration = new ModuleRegistration
            {
                Id = ScreenType.SecureBrowser,
                View = view,
                IconStyle = iconStyle,
                ShowHeader = false,
                TransitionType = TransitionType.Normal,
                DisabledToolTipKey = nameof(CyviNorStrings.SecureBrowserUnavailablePlan),
                ModuleName = nameof(BrowserModule)
            };
            Aggregator.GetEvent<ModuleRegistrationEvent>().Publish(registration);
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
        #endregion
    }
}
