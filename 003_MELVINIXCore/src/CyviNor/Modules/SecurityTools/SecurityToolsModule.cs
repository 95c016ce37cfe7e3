/*
 * Plugs the link-checking tools into the Prism shell. Prism runs RegisterTypes before
 * OnInitialized, so the service, views and dialogs are already in the container when OnInitialized
 * resolves the host view. OnInitialized then announces that view through the event aggregator, so
 * the shell can add it as a screen.
 */
using CyviNor.Dtos;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Modules.SecurityTools.ViewModels;
using CyviNor.Modules.SecurityTools.Views;
using CyviNor.ViewModels.Services;
using MELVINIX.Core.Modules.SecurityTools.Views;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using System.Windows;

namespace CyviNor.Modules.SecurityTools;

public class SecurityToolsModule : IModule
{
    public SecurityToolsModule(IEventAggregator aggregator)
    {
        Aggregator = aggregator;
    }

    private IEventAggregator Aggregator { get; set; }

    public void OnInitialized(IContainerProvider containerProvider)
    {
        var view = containerProvider.Resolve<SecurityToolsView>();
        var icon = Application.Current.Resources["TabIconLinkChecker"] as Style;

        var registration = new ModuleRegistration()
        {
            Id = ScreenType.SecurityTools,
            Name = "LinkChecker",
            View = view,
            IconStyle = icon,
            ModuleName = nameof(SecurityToolsModule)
        };

        // Subscribers receive the view instance resolved above. The icon is null when the
        // TabIconLinkChecker resource is missing or is not a Style.
        Aggregator.GetEvent<ModuleRegistrationEvent>().Publish(registration);
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton<LinkCheckerService>();
        // As a singleton, one feedback view model instance backs both the positive and the
        // negative dialog below, so they share its state.
        containerRegistry.RegisterSingleton<LinkCheckerFeedbackViewModel>();
        containerRegistry.RegisterForNavigation<LinkCheckerView>();
        containerRegistry.RegisterForNavigation<LinkCheckerResultView>();
        containerRegistry.RegisterDialog<LinkCheckerPositiveFeedbackView, LinkCheckerFeedbackViewModel>();
        containerRegistry.RegisterDialog<LinkCheckerNegativeFeedbackView, LinkCheckerFeedbackViewModel>();
    }
}
