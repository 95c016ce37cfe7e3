/*
 * Tracks which locations tab is selected and whether the dedicated IP tab is shown, mirroring
 * LocationService's flag. Selecting the Servers screen elsewhere resets the tab to the first one.
 * Hiding the dedicated IP tab while it is selected moves selection back to index 0.
 */
using System.ComponentModel;
using MELVINIX.Common.Bindings;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.ViewModels.Services;
using Prism.Events;
using UILib.Utils;

namespace CyviNor.Modules.Locations.ViewModels
{
    internal class LocationsTabViewModel : BindableProperty
	{
		private const int DedicatedIpTabIndex = 1;
		private readonly LocationService _locationService;

		public LocationsTabViewModel(IEventAggregator aggregator, LocationService locationService)
		{
			Guard.Requires.NotNull(aggregator, nameof(aggregator));
			Guard.Requires.NotNull(locationService, nameof(locationService));

			_locationService = locationService;
			_locationService.PropertyChanged += OnLocationServicePropertyChanged;
			// The handler runs on the UI thread, and Prism keeps a strong reference to it, so the
			// subscription is not dropped by garbage collection.
			aggregator?.GetEvent<SelectedModuleEvent>().Subscribe(
				(screenType) =>
				{
					if (screenType == ScreenType.Servers)
					{
						SelectedTabIndex = 0;
					}
				},
				ThreadOption.UIThread,
				keepSubscriberReferenceAlive: true);
		}

		public int SelectedTabIndex
		{
			get => Get(defaultValue: 0);
			set => Set(value);
		}

		public bool IsDedicatedIpTabVisible => _locationService.IsDedicatedIpTabVisible;

		private void OnLocationServicePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(LocationService.IsDedicatedIpTabVisible))
			{
				RaisePropertyChanged(nameof(IsDedicatedIpTabVisible));
				// Example: with tab 1 selected, the visibility flag turning false sets
				// SelectedTabIndex to 0.
				if (!IsDedicatedIpTabVisible && SelectedTabIndex == DedicatedIpTabIndex)
				{
					SelectedTabIndex = 0;
				}
			}
		}
	}
}
