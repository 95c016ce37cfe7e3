/*
 * Serves the locations grid: it carries the services the view binds to, stores the chosen sort
 * column and direction in settings, and reacts to row details being toggled. When a row's details
 * become visible and the row is a pingable VpnLocation, every server is pinged and the time is
 * recorded. The narrator then announces the server count. Failures in that path are logged and
 * swallowed.
 */
using MELVINIX.Core.Model;
using CyviNor.Common.Interface;
using CyviNor.Services;
using CyviNor.Settings;
using CyviNor.ViewModels.Services;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using VpnSDK;
using VpnSDK.Interfaces;

namespace CyviNor.Modules.Locations.ViewModels
{
    public class LocationsViewModel : BindableBase, IFlagProvider
	{
		private readonly ILogger _logger;
		private readonly FlagsManager _flagsManager;
		private readonly AppSettingsManager _appSettingsManager;
		private DelegateCommand<DataGridRowDetailsEventArgs> _childDetailsExpandCommand;

		public LocationsViewModel(
			AppSettingsManager appSettingsManager,
			LocationService locationService,
			ConnectionService connectionService,
			ISDKInternal sdk,
			NarratorService narratorService,
			ILoggerProvider loggerProvider,
			FlagsManager flagsManager
		)
		{
			_appSettingsManager = appSettingsManager;
			LocationService = locationService;
			ConnectionService = connectionService;
			NarratorService = narratorService;
			SDK = sdk;
			// Log entries from this class use the category name LocationsViewModel.
			_logger = loggerProvider.CreateLogger("LocationsViewModel");
			_flagsManager = flagsManager;
		}

		public AppSettings AppSettings => _appSettingsManager.Settings;

		public LocationService LocationService { get; private set; }
		public ConnectionService ConnectionService { get; private set; }
		public NarratorService NarratorService { get; private set; }
		public ISDKInternal SDK { get; private set; }

		public DelegateCommand<DataGridRowDetailsEventArgs> ChildDetailsExpandCommand
		{
			get
			{
                _childDetailsExpandCommand ??= new DelegateCommand<DataGridRowDetailsEventArgs>((location) => OnExpansionToggle(location));
				return _childDetailsExpandCommand;
			}
		}

		public void SaveSortInformation(string columnName, ListSortDirection direction)
		{
			AppSettings.LocationsOrderBy = columnName;
			AppSettings.LocationsOrderDirection = direction;

			// Both values are assigned before Save, so one save carries the pair.
			_appSettingsManager.Save(saveNow: false);
		}

		// Speak out the expanded/collapsed status with server count(if available)
		public void NarrateLocationValues(string narratorText)
		{
			NarratorService.RaiseStatusTextUpdateForNarrator(narratorText);
		}
		public void LogError(Exception exception, string errorDetails)
		{
			_logger.LogError(exception, errorDetails);
		}

		public async Task<ImageSource> GetFlagAsync(string countryCode)
		{
			return await _flagsManager.GetFlagAsync(countryCode);
		}

		private void OnExpansionToggle(DataGridRowDetailsEventArgs currentRowDetails)
		{
			try
			{
				// The same command fires on expand and collapse; only a visible details element
				// does any work, and a null argument counts as not visible.
				if (currentRowDetails?.DetailsElement?.IsVisible is true)
				{
					ILocationComponent locationSelected = currentRowDetails?.DetailsElement?.DataContext as ILocationComponent;
					if (locationSelected is Model.VpnLocation vpnLocation && vpnLocation.CanPingServer)
					{
						vpnLocation.PingAll();
						vpnLocation.LastPingTime = DateTime.Now;
					}

					NarrateOnExpansionToggle(locationSelected);
				}
			}
			catch (Exception ex)
			{
				// Errors are logged but not rethrown, so a failed ping or narration does not
				// propagate out of the command.
				_logger.LogError(ex, "Error on expansion toggle when server list is expanded.");
			}
		}

		private void NarrateOnExpansionToggle(ILocationComponent locationSelected)
		{
			if (locationSelected is Model.VpnLocation location)
			{
				// Null Servers counts as zero. For example, 0 gives NoServerFoundOnExpand, 1 gives
				// the singular text, and 4 formats NoOfServersFoundOnExpand with 4.
				var narratorText = (location?.Servers?.Count ?? 0) switch
				{
					0 => MELVINIX.Assets.Strings.NoServerFoundOnExpand,
					1 => MELVINIX.Assets.Strings.OneServerFoundOnExpand,
					_ => string.Format(MELVINIX.Assets.Strings.NoOfServersFoundOnExpand, location?.Servers?.Count),
				};
				NarrateLocationValues(narratorText);
			}
		}
	}
}
