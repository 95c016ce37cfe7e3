/*
 * Tracks which products the signed-in user may use and reacts to account changes. The constructor
 * subscribes to account-status events from the event aggregator and to SDK authentication changes.
 * On sign-in it parses the SDK user's product strings into a ProductAccess flag set and starts an
 * hourly refresh loop; on sign-out it cancels that loop and sets access to None. UserProducts maps
 * each value through the entitlement setting before storing it, and raises ProductAccessChanged on
 * the display thread, in priority order, when Set reports a change. A semaphore serialises
 * starting and stopping the loop, which share the timer and cancellation-source fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using MELVINIX.Assets;
using MELVINIX.Common;
using MELVINIX.Common.Attributes;
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Logging.Utils;
using MELVINIX.Services.Dialogs.Dtos;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Common.Extensions;
using CyviNor.Utils;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Services.Dialogs;
using UILib.Utils;
using VpnSDK;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace CyviNor.Services
{
	/// <summary>
	/// Class that provides features related to the user account
	/// </summary>
	public class UserAccountService : BindableProperty
	{
		#region Properties

		#region public

		public event EventHandler<ProductAccess> ProductAccessChanged;

		[DoNotLog]
		public ProductAccess UserProducts
		{
			get => Get(defaultValue: ProductAccess.None);
			private set
			{
				// The stored and raised value comes from the entitlement setting's
				// GetValueOrDefault, so it may differ from the value ParseUserProducts produced.
				var access = _settingsManager.Settings.Entitlement.GetValueOrDefault(value);
				if (Set(access))
				{
					// The local access value is captured, so handlers receive the value stored by
					// this call even if the property changes again before they run.
					UIHelper.RunOnDisplayThread(() => RaiseProductAccessChangedEvent(access), DispatcherPriority.Background);
				}
			}
		}

		public IUser User { get; private set; }

		#endregion

		#region private

		private const int EntitlementCheckIntervalMinutes = 60;
		private readonly ILogger _logger;
		private readonly ISDKInternal _sdk;
		private readonly IDialogService _dialogService;
		private readonly IEventAggregator _eventAggregator;
		private readonly AppSettingsManager _settingsManager;
		private readonly ITelemetryService _telemetryService;

		/// <summary>
		/// Capacity one: only one start or stop at a time can read or replace the timer and
		/// cancellation fields.
		/// </summary>
		private readonly SemaphoreSlim _entitlementGate = new(1, 1);

		private PeriodicTimer? _entitlementPeriodicTimer;
		private CancellationTokenSource? _entitlementPeriodicCTS;

		#endregion

		#endregion

		#region Constructor(s)

		/// <summary>
		/// Constructor	
		/// </summary>
		///
		public UserAccountService(ISDKInternal sdk, IDialogService dialogService, AppSettingsManager settingsManager,
			IEventAggregator eventAggregator, ILoggerProvider loggerProvider, ITelemetryService telemetryService)
		{
			Guard.Requires.NotNull(sdk, nameof(sdk));
			Guard.Requires.NotNull(dialogService, nameof(dialogService));
			Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
			Guard.Requires.NotNull(eventAggregator, nameof(eventAggregator));
			Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
			Guard.Requires.NotNull(telemetryService, nameof(telemetryService));

			_sdk = sdk;
			_dialogService = dialogService;
			_settingsManager = settingsManager;
			_eventAggregator = eventAggregator;

			_logger = loggerProvider.CreateLogger(nameof(UserAccountService));
			_telemetryService = telemetryService;

			_eventAggregator?
				.GetEvent<PubSubEvent<AccountStatus?>>()
				.Subscribe(HandleEvents);

			// Exceptions are caught inside this async handler so none escape the event. For
			// Authenticated, the awaited start call does not complete until the refresh loop
			// stops.
			_sdk.AuthenticationStatusChanged += async (_, status) =>
			{
				try
				{
					User = _sdk.User;

					switch (status)
					{
						case AuthenticationStatus.Authenticated:
							// Products must be set before the loop starts, because the start
							// method reads them through HasAccess to decide whether to run.
							UserProducts = ParseUserProducts();
							_logger.LogInformation($"User products = {UserProducts}");
							await StartCheckingEntitlementsPeriodicallyAsync().ConfigureAwait(false);
							break;

						case AuthenticationStatus.NotAuthenticated:
							// The loop is cancelled before access is cleared, so a refresh still
							// in flight may set UserProducts again afterwards.
							await StopCheckingEntitlementAsync().ConfigureAwait(false);
							UserProducts = ProductAccess.None;
							break;
					}
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Unhandled exception in AuthenticationStatusChanged handler.");
				}
			};
		}

		#endregion

		#region Function(s)

		#region public

		[SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Needed for queue event")]
		public async Task Logout()
		{
			// Saved credentials are cleared and saved before the SDK logout, so they stay cleared
			// even if that call throws.
			_settingsManager.Settings.User.Username = _settingsManager.Settings.User.Password = string.Empty;
			_settingsManager.Save(false);

			try
			{
				await _sdk.Logout();
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Disconnect during logout failed.");
				_telemetryService.RecordException(e);
			}

			// The kill switch is only changed when the SDK reports elevation.
			if (_sdk.IsElevated)
			{
				_sdk.KillSwitch = KillSwitchType.Off;
			}

			_logger.LogInformation("Logged out successfully");
		}

		/// <summary>
		/// On failure the error is logged, not rethrown, and UserProducts keeps its previous value.
		/// </summary>
		public async Task RefreshUserProductAccess()
		{
			try
			{
				await _sdk.RefreshUserProducts();

				UserProducts = ParseUserProducts();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error while refreshing user products");
			}
		}

		/// <summary>
		/// Any failure, cancellation included, is logged and yields null.
		/// </summary>
		public async Task<Token?> GetUserToken(CancellationToken cancellationToken)
		{
			Token? token = null;
			try
			{
				token = await _sdk.GetUserToken(cancellationToken);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error while getting user tokens");
			}

			return token;
		}

		/// <summary>
		/// Every bit of product must be set; with UserProducts A|B, A gives true and A|C gives
		/// false, while None always gives true.
		/// </summary>
		public bool HasAccess(ProductAccess product) => UserProducts.HasFlag(product);

		public IDictionary<string, string> GetEntitlementTags()
		{
			var tags = new Dictionary<string, string>();
			foreach (ProductAccess productAccess in Enum.GetValues<ProductAccess>())
			{
				if (productAccess == ProductAccess.None)
				{
					continue;
				}

				// An enum member named X yields the key "has_x_access", and the value is "True" or
				// "False".
				var tagName = $"has_{productAccess}_access".ToLower();
				tags[tagName] = $"{UserProducts.HasFlag(productAccess)}";
			}

			return tags;
		}

		#endregion

		#region private

		/// <summary>
		/// Each product string is converted with None as its fallback and ORed into the result.
		/// Strings that throw are logged and skipped, and a null user or product list gives None.
		/// </summary>
		private ProductAccess ParseUserProducts()
		{
			var products = ProductAccess.None;

			string[]? sdkProducts = _sdk?.User?.Products;
			if (sdkProducts != null)
			{
				foreach (string product in sdkProducts)
				{
					try
					{
						ProductAccess access = product.GetEnumValue(ProductAccess.None);
						products |= access;
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, "Error while parsing user product " + product);
					}
				}
			}

			return products;
		}

		/// <summary>
		/// A null status also falls to the default branch and is logged as unknown.
		/// </summary>
		private void HandleEvents(AccountStatus? accountStatus)
		{
			switch (accountStatus)
			{
				case AccountStatus.Suspended:
					HandleSuspendedStatus();
					break;
				case AccountStatus.Closed:
					HandleClosedStatus();
					break;
				default:
					HandleMiscStatuses(accountStatus);
					break;
			}
		}

		private void HandleMiscStatuses(AccountStatus? accountStatus)
		{
			_logger.LogWarning($"Unknown account status. {accountStatus}");
		}

		private void HandleSuspendedStatus()
		{
			_telemetryService.RecordEvent("Account Suspended");
			ShowMessage(Strings.AccountSuspendedTitle, Strings.AccountSuspended);
		}

		private void HandleClosedStatus()
		{
			_telemetryService.RecordEvent("Account Closed");
			ShowMessage(Strings.AccountClosedTitle, Strings.AccountClosed);
		}

		private void ShowMessage(string title, string message)
		{
			_dialogService.ShowDialog(title, message, false, new List<DialogAction> { DialogActionHelper.OkButton() });
		}

		private async Task StartCheckingEntitlementsPeriodicallyAsync()
		{
			if (!HasAccess(ProductAccess.WebProtection))
			{
				_logger.LogInformation($"Insufficient user entitlement. Skipping periodic check.");
				return;
			}

			await _entitlementGate.WaitAsync().ConfigureAwait(false);
			CancellationTokenSource cts;
			PeriodicTimer timer;
			try
			{
				// Any earlier loop is cancelled first, so a repeated sign-in replaces the loop
				// instead of running a second one.
				await StopCheckingEntitlementCoreAsync().ConfigureAwait(false);

				cts = new CancellationTokenSource();
				timer = new PeriodicTimer(TimeSpan.FromMinutes(EntitlementCheckIntervalMinutes));

				_entitlementPeriodicCTS = cts;
				_entitlementPeriodicTimer = timer;
			}
			finally
			{
				// The gate is released before the loop runs, so a stop can take it while this loop
				// is waiting for a tick.
				_entitlementGate.Release();
			}

			try
			{
				_logger.LogInformation("Started entitlement check timer...");

				// The loop uses local copies of the timer and source, so a stop that nulls the
				// fields does not affect the loop already running. The first refresh happens one
				// interval (60 minutes) after the start, not at once.
				while (await timer.WaitForNextTickAsync(cts.Token).ConfigureAwait(false))
				{
					try
					{
						await RefreshUserProductAccess().ConfigureAwait(false);
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, "Error while refreshing user products");
					}
				}
			}
			catch (OperationCanceledException)
			{
				// expected on stop
			}
			catch (ObjectDisposedException)
			{
				// expected
			}
			finally
			{
				// This loop disposes the timer. Stopping only cancels and disposes the
				// cancellation source.
				timer.Dispose();
				_logger.LogInformation("Entitlement check timer stopped.");
			}
		}

		private async Task StopCheckingEntitlementAsync()
		{
			await _entitlementGate.WaitAsync().ConfigureAwait(false);
			try
			{
				await StopCheckingEntitlementCoreAsync().ConfigureAwait(false);
			}
			finally
			{
				_entitlementGate.Release();
			}
		}

		private async Task StopCheckingEntitlementCoreAsync()
		{
			// The field is cleared before cancelling, so a later stop finds null and does not
			// cancel or dispose the same source again.
			var cts = _entitlementPeriodicCTS;
			_entitlementPeriodicCTS = null;

			if (cts is not null)
			{
				if (!cts.IsCancellationRequested)
				{
					try
					{
						await cts.CancelAsync().ConfigureAwait(false);
					}
					catch (ObjectDisposedException)
					{
						// already disposed
					}
				}

				// The source is disposed right after cancelling. The loop catches
				// ObjectDisposedException as well as cancellation.
				cts.Dispose();
			}
		}

		private void RaiseProductAccessChangedEvent(ProductAccess access)
		{
			if (ProductAccessChanged is null)
			{
				return;
			}

			// Handlers are ordered by the int value of their EventPriorityAttribute "Priority",
			// lowest first, and called one by one. A handler that throws stops the remaining
			// handlers.
			var invocationList = ProductAccessChanged.GetInvocationList();
			var sortedInvocationList = invocationList
				.OrderBy(d => d.GetAttributeIntValue<EventPriorityAttribute>("Priority"))
				.ToArray();

			foreach (EventHandler<ProductAccess> handler in sortedInvocationList)
			{
				handler(this, access);
			}
		}

	#endregion

	#endregion
	}
}
