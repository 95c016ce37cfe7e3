/*
 * Backs the double-hop picker: entry and exit candidates are built from the location service's
 * cities, and each change to either chosen slot rebuilds a DoubleHopDestination from the pair.
 * City list changes rebuild the candidates and restore the saved pair. Protocol, scramble and
 * culture setting changes and VPN status changes go through UpdateUIStates, which refreshes both
 * commands and the error text. The shared DoubleHopLocation.Unset object marks an empty slot and
 * carries selection flags like any other item.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using MELVINIX.Core.Model;
using CyviNor.Common.Interface;
using CyviNor.Model;
using CyviNor.Services;
using CyviNor.Settings;
using CyviNor.ViewModels.Services;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using UILib.Utils;
using VpnSDK;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace CyviNor.Modules.Locations.ViewModels
{
    internal class DoubleHopViewModel : BindableProperty, IFlagProvider
	{
		private readonly FlagsManager _flagsManager;
		private readonly AppSettingsManager _appSettingsManager;
		private DelegateCommand _swapLocationCommand;

		public DoubleHopViewModel(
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
			_flagsManager = flagsManager;

			Locations = new ConcurrentSmartCollection<DoubleHopLocation>();

			LocationService.Cities.CollectionChanged += OnCitiesCollectionChanged;
			AppSettings.Vpn.PropertyChanged += OnSettingsPropertyChanged;
			AppSettings.PropertyChanged += OnSettingsPropertyChanged;

			SDK.VpnConnectionStatusChanged += OnVpnConnectionStatusChanged;
			ConnectionService.DoubleHopConnectCommand.ObservesCanExecute(() => CanConnect);
			// Reading SwapLocationCommand here creates it lazily, so it exists before its
			// can-execute is tied to CanSwap.
			SwapLocationCommand.ObservesCanExecute(() => CanSwap);
		}

		public AppSettings AppSettings => _appSettingsManager.Settings;

		public LocationService LocationService { get; private set; }
		public ConnectionService ConnectionService { get; private set; }
		public NarratorService NarratorService { get; private set; }
		public ISDKInternal SDK { get; private set; }

		public ConcurrentSmartCollection<DoubleHopLocation> Locations { get; set; }

		public string ErrorMessage
		{
			get
			{
				// Unsupported protocol wins: WireGuard gives UnsupportedProtocolSelected, OpenVPN
				// gives OpenVpnPortMessage, and anything else gives an empty string, which turns
				// ShowError off.
				if (!IsSupportedProtocol)
				{
					return Strings.UnsupportedProtocolSelected;
				}
				if (AppSettings.Vpn.ConnectionProtocol == NetworkConnectionType.OpenVpn)
				{
					return Strings.OpenVpnPortMessage;
				}
				return string.Empty;
			}
		}

		public bool ShowError => !string.IsNullOrWhiteSpace(ErrorMessage);

		public DoubleHopLocation EntryLocation
		{
			get => Get<DoubleHopLocation>();
			set
			{
				// A null selection becomes the Unset placeholder, and the flag is set on that
				// shared object itself.
				DoubleHopLocation selectedLocation = value ?? DoubleHopLocation.Unset;
				selectedLocation.IsEntrySelected = true;
				Set(selectedLocation);
				// Destination uses whatever ExitLocation holds right now, so it is only consistent
				// once both slots have been set.
				Destination = DoubleHopDestination.Create(selectedLocation.Location, ExitLocation?.Location);
				UpdateUIStates();
			}
		}

		public DoubleHopLocation ExitLocation
		{
			get => Get<DoubleHopLocation>();
			set
			{
				DoubleHopLocation selectedLocation = value ?? DoubleHopLocation.Unset;
				selectedLocation.IsExitSelected = true;
				Set(selectedLocation);
				Destination = DoubleHopDestination.Create(EntryLocation?.Location, selectedLocation.Location);
				UpdateUIStates();
			}
		}

		public DoubleHopDestination Destination
		{
			get => Get<DoubleHopDestination>();
			set => Set(value);
		}

		public bool IsSupportedProtocol => AppSettings.Vpn.ConnectionProtocol != NetworkConnectionType.WireGuard;

		public bool IsEnabled => !SDK.IsConnecting && !SDK.IsDisconnecting && IsSupportedProtocol;

		public bool CanConnect => IsEnabled && Destination?.IsValid() == true;

		/// <summary>
		/// Swapping needs at least one slot that differs from Unset.
		/// </summary>
		public bool CanSwap => IsEnabled && (EntryLocation != DoubleHopLocation.Unset || ExitLocation != DoubleHopLocation.Unset);

		public DelegateCommand SwapLocationCommand => _swapLocationCommand ??= new DelegateCommand(() =>
		{
			DoubleHopLocation oldEntryLocation = EntryLocation;
			DoubleHopLocation oldExitLocation = ExitLocation;

			ExitLocation = oldEntryLocation;
			EntryLocation = oldExitLocation;

			// Retain the selected location after the swap
			ExitLocation.IsExitSelected = EntryLocation.IsEntrySelected = true;
			// Each setter only sets its own flag, so the object moved out of entry still carries
			// IsEntrySelected and the one moved out of exit still carries IsExitSelected; this
			// line clears those leftovers.
			ExitLocation.IsEntrySelected = EntryLocation.IsExitSelected = false;
		});

		public System.Func<string, object, bool> FilterLocations => (text, item) =>
		{
			bool foundLocation = false;

			// show only supported location
			if (item is DoubleHopLocation location)
			{
				if (location.IsFilterable)
				{
					// Empty text matches every filterable item, since Contains with an empty
					// string is true; anything that is not a filterable DoubleHopLocation stays
					// hidden.
					foundLocation = location.DisplayName.Contains(text, System.StringComparison.InvariantCultureIgnoreCase);
				}
			}

			return foundLocation;
		};

		private void OnCitiesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			DoubleHopLocation entryLocation = DoubleHopLocation.Unset;
			DoubleHopLocation exitLocation = DoubleHopLocation.Unset;

			// Any city change, even one added item, rebuilds the whole list with fresh wrappers,
			// and Unset is put back at index 0.
			Locations.Repopulate(LocationService.Cities.Select(context => new DoubleHopLocation(context)));
			Locations.Insert(0, DoubleHopLocation.Unset);

			foreach (DoubleHopLocation location in Locations)
			{
				// Unset is reset too, since that shared object keeps its flags across rebuilds.
				location.IsEntrySelected = location.IsExitSelected = false;
			}

			// The saved pair is restored only when both ids are present; an id with no match in
			// the new list falls back to Unset for that side alone.
			if (!string.IsNullOrWhiteSpace(AppSettings.Vpn.DoubleHop.Entry) && !string.IsNullOrWhiteSpace(AppSettings.Vpn.DoubleHop.Exit))
			{
				entryLocation = Locations.FirstOrDefault(loc => loc.Location?.Id == AppSettings.Vpn.DoubleHop.Entry) ?? DoubleHopLocation.Unset;
				exitLocation = Locations.FirstOrDefault(loc => loc.Location?.Id == AppSettings.Vpn.DoubleHop.Exit) ?? DoubleHopLocation.Unset;
			}

			// Entry goes first, so its setter briefly builds Destination with the old exit; the
			// second assignment leaves Destination built from the restored pair.
			EntryLocation = entryLocation;
			ExitLocation = exitLocation;
		}

		private void OnVpnConnectionStatusChanged(object sender, ConnectionStatus previous, ConnectionStatus current) => UpdateUIStates();

		private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// nameof yields only the last name, so a ConnectionProtocol, Scramble or Culture
			// change on either AppSettings or its Vpn object matches.
			if (e.PropertyName.Equals(nameof(AppSettings.Vpn.ConnectionProtocol)) || e.PropertyName.Equals(nameof(AppSettings.Vpn.Scramble)))
			{
				UpdateUIStates();
				return;
			}

			if (e.PropertyName.Equals(nameof(AppSettings.Culture)))
			{
				RaisePropertyChanged(nameof(ErrorMessage));
				DoubleHopLocation.Unset.InvalidateProperties();
				return;
			}
		}

		/// <summary>
		/// No change is raised for CanConnect, so the explicit RaiseCanExecuteChanged calls are
		/// what make both commands re-check their state.
		/// </summary>
		private void UpdateUIStates()
		{
			ConnectionService.DoubleHopConnectCommand.RaiseCanExecuteChanged();
			SwapLocationCommand.RaiseCanExecuteChanged();

			RaisePropertyChanged(nameof(IsSupportedProtocol));
			RaisePropertyChanged(nameof(IsEnabled));
			RaisePropertyChanged(nameof(CanSwap));

			RaisePropertyChanged(nameof(ErrorMessage));
			RaisePropertyChanged(nameof(ShowError));
		}

		public async Task<ImageSource> GetFlagAsync(string countryCode)
		{
			return await _flagsManager.GetFlagAsync(countryCode);
		}
	}
}
