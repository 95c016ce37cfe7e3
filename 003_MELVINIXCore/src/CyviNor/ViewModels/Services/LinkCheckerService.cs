/*
 * Runs a link check for a bindable URI and exposes its state for binding: the entered URI, an
 * error made of resource keys, an invalid-URL flag, a busy flag and a rotating progress-message
 * key. The check command validates the URI, asks the SDK to analyse it in the current UI language,
 * and publishes the result through the event aggregator rather than keeping it. While the busy
 * flag is set, a timer cycles the progress key and announces each message to the narrator.
 * Failures are turned into resource-key pairs in Error, and each stage is recorded in telemetry.
 * Once authentication succeeds, the link-checker view is loaded into its region.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Enums;
using CyviNor.Helpers;
using CyviNor.Services;
using CyviNor.Utils;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using UILib.Utils;
using VpnSDK;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using MELVINIX.Core.Settings;

namespace CyviNor.ViewModels.Services
{
	public class LinkCheckerService : BindableProperty
	{
		public const string LinkCheckerView = "LinkCheckerView";
		public const string LinkCheckerNavigationRegion = "LinkCheckerNavigationRegion";
		public const string LinkCheckerResultView = "LinkCheckerResultView";

		private const int ProgressMessageTimeout = 5000;

		/// <summary>
		/// Number of progress messages; the key suffix cycles 1 through 7 and then wraps.
		/// </summary>
		private const int TotalProgressStatus = 7;
		private const string ProgressResourceStringFormat = "LinkCheckerProgressMessage{0}";

		private readonly ISDKInternal _sdk;
		private readonly NarratorService _narratorService;
		private readonly ILogger _logger;
		private readonly IDialogService _dialogService;
		private readonly IEventAggregator _aggregator;
		private readonly ITelemetryService _telemetryService;
		private readonly IRegionManager _regionManager;
		private DelegateCommand _checkLinkCommand;
		/// <summary>
		/// Ticks every five seconds while a check is running, and each tick moves to the next
		/// progress message.
		/// </summary>
		private readonly DispatcherTimer _progressTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(ProgressMessageTimeout) };
		private readonly UrlSettings _urlSettings = new UrlSettings();

		/// <summary>
		/// Set back to 1 whenever IsInProgress is assigned, so every check starts at message 1.
		/// </summary>
		private int _progressStatusCounter = 1;

		internal event Action ProgressChanged;

		public LinkCheckerService(ISDKInternal sdk, IEventAggregator aggregator, IDialogService dialogService, NarratorService narratorService, ILoggerProvider loggerProvider, ITelemetryService telemetryService, IRegionManager regionManager, AppSettingsManager settingsManager)
		{
			Guard.Requires.NotNull(sdk, nameof(sdk));
			Guard.Requires.NotNull(aggregator, nameof(aggregator));
			Guard.Requires.NotNull(dialogService, nameof(dialogService));
			Guard.Requires.NotNull(narratorService, nameof(narratorService));
			Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
			Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
			Guard.Requires.NotNull(regionManager, nameof(regionManager));
			Guard.Requires.NotNull(settingsManager, nameof(settingsManager));

			_sdk = sdk;
			_dialogService = dialogService;
			_aggregator = aggregator;
			_narratorService = narratorService;
			_telemetryService = telemetryService;
			_regionManager = regionManager;
			_logger = loggerProvider.CreateLogger("LinkCheckerViewModel");

			_progressTimer.Tick += UpdateProgressMessage_Elapsed;

			// showError is false here, so a failed navigation after login is logged but shows no
			// message box.
			sdk.AuthenticationStatusChanged += (_, status) =>
			{
				if (status == AuthenticationStatus.Authenticated)
				{
					Navigate(LinkCheckerView, null, false);
				}
			};

			// The two-letter culture code is refreshed before each analysis, so a language change
			// between checks reaches the SDK.
			LastResultLanguage = WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture.TwoLetterISOLanguageName;

			_urlSettings = settingsManager.Settings.Urls;
		}

		public DelegateCommand CheckLinkCommand
		{
			// Created on first use. Execution rechecks CanCheckLink because the command can be
			// invoked directly, bypassing its CanExecute.
			get => _checkLinkCommand ?? (_checkLinkCommand = new DelegateCommand(async () =>
				{
					if (!CanCheckLink()) return;

					Error = null;

					// An invalid URL only sets the error keys and the flag; no progress state,
					// telemetry or SDK call is involved.
					if (!DomainUtility.IsValidUrl(URI))
					{
						Error = new KeyValuePair<string, KeyValuePair<string, string>>("ErrorTitle", new KeyValuePair<string, string>("InvalidURLError", string.Empty));
						HasInvalidUrl = true;
						return;
					}

					try
					{
						// Setting this to true resets the counter to 1 and starts the timer, so
						// the next line always builds the key for message 1.
						IsInProgress = true;
						CurrentProgressMessageKey = string.Format(ProgressResourceStringFormat, _progressStatusCounter);
						LogAnalysisStatus("Initiated");
						_narratorService.RaiseStatusTextUpdateForNarrator(LocalizationHelper.Get(CurrentProgressMessageKey));
						LastResultLanguage = WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture.TwoLetterISOLanguageName;
						var result = await _sdk.AnalyseLink(URI, LastResultLanguage, _urlSettings.LinkCheckerApiUrl, CancellationToken.None);
						IsInProgress = false;
						// Going through the setter also clears Error and HasInvalidUrl and
						// refreshes the command's CanExecute.
						URI = string.Empty;
						LogAnalysisStatus("Succeed");
						_aggregator.GetEvent<PubSubEvent<LinkAnalysisResult>>().Publish(result);
					}
					catch (Exception ex)
					{
						HandleException(ex);
					}
					finally
					{
						// Runs on failure too, so the timer stops and the progress key is cleared
						// however the call ends.
						IsInProgress = false;
					}

					// Reached after success and after any caught failure, but not after the
					// invalid-URL return.
					_aggregator.GetEvent<PubSubEvent<(ScreenType, NavigationItemNotificationState)>>().Publish((ScreenType.SecurityTools, NavigationItemNotificationState.ShowUntilSelected));
				},
				() => CanCheckLink()));
		}

		public string URI
		{
			get => Get<string>(nameof(URI));
			set
			{
				// Any edit clears the previous error, and refreshing CanExecute keeps the command
				// disabled for blank input.
				Set(value, nameof(URI));
				Error = null;
				HasInvalidUrl = false;
				CheckLinkCommand.RaiseCanExecuteChanged();
			}
		}

		/// <summary>
		/// The outer key is a title resource key, the inner key is a message resource key, and the
		/// inner value is extra detail text. Null means there is no error.
		/// </summary>
		public KeyValuePair<string, KeyValuePair<string, string>>? Error
		{
			get => Get<KeyValuePair<string, KeyValuePair<string, string>>?>(nameof(Error));
			set => Set(value, nameof(Error));
		}

		public bool HasInvalidUrl
		{
			get => Get(nameof(HasInvalidUrl), false);
			set => Set(value, nameof(HasInvalidUrl));
		}

		/// <summary>
		/// Every assignment, even of the same value, raises ProgressChanged, resets the counter and
		/// starts or stops the timer.
		/// </summary>
		public bool IsInProgress
		{
			get => Get(nameof(IsInProgress), false);
			set
			{
				Set(value, nameof(IsInProgress));

				ProgressChanged?.Invoke();
				CheckLinkCommand.RaiseCanExecuteChanged();
				_progressStatusCounter = 1;

				if (value)
				{
					_progressTimer.Start();
				}
				else
				{
					_progressTimer.Stop();
					CurrentProgressMessageKey = string.Empty;
				}
			}
		}

		public string LastResultLanguage { get; private set; }

		public string CurrentProgressMessageKey
		{
			get => Get<string>(nameof(CurrentProgressMessageKey));
			set => Set(value, nameof(CurrentProgressMessageKey));
		}

		/// <summary>
		/// Exceptions from RequestNavigate are logged; a message box appears only when showError is
		/// true.
		/// </summary>
		public void Navigate(string viewName, NavigationParameters parameters = null, bool showError = true)
		{
			try
			{
				_regionManager.RequestNavigate(LinkCheckerNavigationRegion, viewName, parameters);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error while redirecting to " + viewName + " page");

				if (showError)
				{
					_dialogService.ShowMessageBox(Strings.ErrorTitle, Strings.PleaseTryAgain, false);
				}
			}
		}

		private bool CanCheckLink()
		{
			// False while a check is running, which blocks overlapping analyses.
			return !string.IsNullOrWhiteSpace(URI) && !IsInProgress;
		}

		private void UpdateProgressMessage_Elapsed(object sender, EventArgs e)
		{
			// Example: at 7, 7 % 7 gives 0 and the increment below gives 1, so the keys run 2, 3 …
			// 7, 1, 2.
			_progressStatusCounter %= TotalProgressStatus;

			UIHelper.RunOnDisplayThread(() =>
			{
				CurrentProgressMessageKey = string.Format(ProgressResourceStringFormat, ++_progressStatusCounter);
				_narratorService.RaiseStatusTextUpdateForNarrator(LocalizationHelper.Get(CurrentProgressMessageKey));
			});
		}

		private void HandleException(Exception e)
		{
			IsInProgress = false;

			// Telemetry gets the ErrorType of an APIException; any other exception is reported as
			// "Unknown error".
			LogAnalysisStatus(e is APIException api ? $"{api.ErrorType}" : "Unknown error");
			switch (e)
			{
				case LinkAnalysisException apiException:
					HandleApiException(apiException);
					break;

				// Authentication failures leave Error null, so nothing is shown in the view.
				case OAuthException:
				case AuthenticationException:
					break;

				default:
					HandleMiscException(e);
					break;
			}

			_aggregator.GetEvent<PubSubEvent<(ScreenType, NavigationItemNotificationState)>>().Publish((ScreenType.SecurityTools, NavigationItemNotificationState.ShowUntilSelected));
		}
		/// <summary>
		/// Always returns true, and HandleException ignores the result.
		/// </summary>
		private bool HandleMiscException(Exception e)
		{
			Error = new KeyValuePair<string, KeyValuePair<string, string>>("ErrorTitle", new KeyValuePair<string, string>("PleaseTryAgain", string.Empty));
			return true;
		}

		private bool HandleApiException(LinkAnalysisException e)
		{
			_logger.LogError(e, $"Exception in link analysis request. Error Type {e.ErrorType}");
			string message;
			string messageDetailsEn = string.Empty;
			string title = "ErrorTitle";

			// Both block types swap the title to TooManyRequest. Any unlisted type shows the
			// exception's own message as the detail text.
			switch (e.ErrorType)
			{
				case ApiErrorType.GOOGLE_UNABLE_TO_RESOLVE_URL:
					message = "UnableToResolveUrlError";
					break;
				case ApiErrorType.PARTIAL_BLOCK:
					message = "ShortBlockMessage";
					title = "TooManyRequest";
					break;
				case ApiErrorType.FULL_BLOCK:
					message = "LongBlockMessage";
					title = "TooManyRequest";
					break;
				default:
					message = "LinkCheckerSiteError";
					messageDetailsEn = e.Message;
					break;
			}

			Error = new KeyValuePair<string, KeyValuePair<string, string>>(title, new KeyValuePair<string, string>(message, messageDetailsEn));

			return true;
		}

		private void LogAnalysisStatus(string status)
		{
			// Sends one event named "Link Checker" with a single status property.
			_telemetryService.RecordEvent("Link Checker", new Dictionary<string, string> { { "status", status } });
		}
	}
}
