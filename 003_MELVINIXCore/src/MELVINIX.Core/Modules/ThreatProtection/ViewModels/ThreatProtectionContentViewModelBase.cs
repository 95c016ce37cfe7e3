/*
 * Base for threat protection content view models that offers a shared command to open the settings
 * tab. The command publishes a (screen, tab, data) tuple event with null data through the event
 * aggregator, and the subscribers to that tuple event type carry out the navigation.
 */
using MELVINIX.Common.Bindings;
using CyviNor.Enums;
using Prism.Commands;
using Prism.Events;
using System.Runtime.CompilerServices;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels;

public abstract class ThreatProtectionContentViewModelBase : BindableProperty
{
    private readonly IEventAggregator _eventAggregator;
    private DelegateCommand _navigateToSettingsCommand;

    public DelegateCommand NavigateToSettingsCommand => _navigateToSettingsCommand ??= new(() =>
    {
        _eventAggregator.GetEvent<PubSubEvent<(ScreenType screen, ScreenTab tab, object data)>>()
            .Publish((ScreenType.ThreatProtectionPro, ScreenTab.ThreatProtectionSettings, null));
    });

    protected ThreatProtectionContentViewModelBase(IEventAggregator eventAggregator)
    {
        Guard.Requires.NotNull(eventAggregator);
        _eventAggregator = eventAggregator;
    }
}
