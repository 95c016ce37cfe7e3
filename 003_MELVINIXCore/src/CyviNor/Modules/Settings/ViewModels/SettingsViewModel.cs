/*
 * Keeps the settings screen's selected tab in step with SelectedSettingsTabEvent, whose payload is
 * cast to the tab index.
 */
using System.Windows;
using MELVINIX.Common.Bindings;
using CyviNor.Events;
using Prism.Events;
using UILib.Utils;

namespace CyviNor.Modules.Settings.ViewModels;
public class SettingsViewModel : BindableProperty
{
    private IEventAggregator _eventAggregator;

    public SettingsViewModel(IEventAggregator eventAggregator)
    {
        _eventAggregator = eventAggregator;

        // In the designer no subscription is made, and the index stays at its default of 0.
        if (UIHelper.IsInDesignMode(Application.Current.MainWindow))
        {
            return;
        }

        _eventAggregator.GetEvent<SelectedSettingsTabEvent>().Subscribe(selectedTab => { SelectedTabIndex = (int)selectedTab; });
    }

    public int SelectedTabIndex
    {
        get => Get(nameof(SelectedTabIndex), 0);
        set => Set(value, nameof(SelectedTabIndex));
    }
}
