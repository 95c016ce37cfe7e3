/*
 * Shows the quarantined files held by the web protection service, hiding expired ones and putting
 * the newest first. Commands delete one file, mark one as safe or clear them all, and each goes
 * through a confirmation dialog. Screen and tab events from the event aggregator tell it whether
 * the quarantine tab is in view. A file added while the tab is out of view raises a notification,
 * and bringing the tab into view hides it again. It also mirrors the agent's "no features enabled"
 * status into IsAllProtectionOff, and sets IsBusy while a settings operation is in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Services.Dialogs.Dtos;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Services;
using CyviNor.Utils;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using Tpservices;
using UILib.Utils;
using MELVINIX.ThreatProtection;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Model;

namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels {
	public class ThreatProtectionQuarantineViewModel : ThreatProtectionContentViewModelBase {
		#region Fields
		private readonly WebProtectionService _webProtectionService;
		private readonly IDialogService _dialogService;
		private readonly IEventAggregator _aggregator;
		private readonly ILogger _logger;
		private readonly ThreatProtectionService _threatProtectionService;
		private readonly ITelemetryService _telemetryService;
		/// <summary>
		/// The command fields are filled lazily by their properties, so each command is built once
		/// and reused on later reads.
		/// </summary>
		private DelegateCommand<FileQuarantine> _markAsSafeCommand;
		private DelegateCommand<FileQuarantine> _deleteQuarantineFileCommand;
		private DelegateCommand _clearQuarantineCommand;
		/// <summary>
		/// This field and _selectedModule are updated only by aggregator events, and together they
		/// decide IsQuarantineTabInView.
		/// </summary>
		private bool _isQuarantineTabSelected;
		private ScreenType _selectedModule;
		#endregion

		#region Constructors
		public ThreatProtectionQuarantineViewModel(ThreatProtectionService threatProtectionService, WebProtectionService webProtectionService, IDialogService dialogService, ILoggerProvider loggerProvider, ITelemetryService telemetryService, IEventAggregator eventAggregator) : base(eventAggregator) {
            Guard.Requires.NotNull(webProtectionService, nameof(webProtectionService));
            Guard.Requires.NotNull(dialogService, nameof(dialogService));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(threatProtectionService, nameof(threatProtectionService));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));

            _webProtectionService = webProtectionService;
			_dialogService = dialogService;
			_aggregator = eventAggregator;
			_threatProtectionService = threatProtectionService;
			_telemetryService = telemetryService;
			_logger = loggerProvider.CreateLogger(nameof(ThreatProtectionQuarantineViewModel));

			// The source is the service's own collection, so additions and removals it reports
			// through CollectionChanged show up in the view.
			QuarantineSource = new CollectionViewSource { Source = webProtectionService.QuarantinedFiles };
			// The filter runs for each item, so a file that has expired drops out of the list.
			QuarantineSource.View.Filter = ShouldShowQuarantine;
			// Sorting by Timestamp descending puts the most recently quarantined file at the top.
			QuarantineSource.View.SortDescriptions.Add(new SortDescription(nameof(FileQuarantine.Timestamp), ListSortDirection.Descending));
			// This reads the status once at construction; later changes arrive through
			// OnAgentStatusChanged.
			IsAllProtectionOff = _webProtectionService.AgentStatus == AgentServiceStatus.NoFeaturesEnabled;

			SubscribeEvents();
		}
		#endregion

		#region Properties
		public CollectionViewSource QuarantineSource {
			get => Get<CollectionViewSource>();
			set => Set(value);
		}

		/// <summary>
		/// Set to true when a file is added while the quarantine tab is out of view, and set back
		/// to false once the tab is in view.
		/// </summary>
		public bool ShowNotification {
			get => Get(defaultValue: false);
			set => Set(value);
		}

		/// <summary>
		/// True if TP Agent has turned off all protection;
		/// </summary>
        public bool IsAllProtectionOff {
            get => Get(defaultValue: false);
            set => Set(value);
		}

		/// <summary>
		/// Driven by the phase of settings operations, so controls are disabled while a request
		/// runs.
		/// </summary>
		public bool IsBusy {
			get => Get(defaultValue: false);
			set {
				Set(value);
			}
		}
		#endregion

		#region Commands

		/// <summary>
		/// The deletion is attached as the Delete button's action, not as a dialog callback. The
		/// try/catch wraps building and showing the dialog.
		/// </summary>
		public DelegateCommand<FileQuarantine> DeleteQuarantineFileCommand => _deleteQuarantineFileCommand ??= new DelegateCommand<FileQuarantine>(threat => {
			try {
				var confirmationActions = new List<DialogActionEx>();

                confirmationActions.Add(DialogActionHelper.CreateActionButton(buttonText: Strings.Cancel, value: ButtonResult.Cancel, style: ResourceHelper.CancelButton, isCancel: true));
                
                confirmationActions.Add(DialogActionHelper.CreateActionButton(buttonText: Strings.Delete, value: ButtonResult.OK, style: ResourceHelper.GetStyle("BusySecondaryButton"), isDefault: true, action: () => _webProtectionService.DeleteQuarantineFile(threat)));

                // The dialog has an empty message and shows the file's Source as its description.
                _dialogService.ShowExtendedDialog(title: Strings.ConfirmDeleteQuarantineTitle, message: string.Empty, description: threat.Source, actions: confirmationActions);
			} catch (Exception e) {
				_logger.LogWarning(e, "Unable to delete quarantine file.");
			}
		});

		/// <summary>
		/// Uses a dialog callback rather than a button action, so it can check which button was
		/// pressed and await the restore.
		/// </summary>
		public DelegateCommand<FileQuarantine> MarkAsSafeCommand => _markAsSafeCommand ??= new DelegateCommand<FileQuarantine>(threat => {
			try {
				var confirmationActions = new List<DialogActionEx>();

                confirmationActions.Add(DialogActionHelper.CreateActionButton(buttonText: Strings.Cancel, value: ButtonResult.Cancel, style: ResourceHelper.CancelButton, isCancel: true));
                
                confirmationActions.Add(DialogActionHelper.CreateActionButton(buttonText: Strings.Add, value: ButtonResult.OK, style: ResourceHelper.GetStyle("BusySecondaryButton"), isDefault: true));

                _dialogService.ShowExtendedDialog(title: Strings.MarkAsSafeFileDescription, message: Strings.MarkAsSafeFileNote, description: threat.Source, actions: confirmationActions, callback: async action => {
					try {
						// Cancel or closing the dialog leaves the file in quarantine.
						if (action.Result == ButtonResult.OK) {
							var addedKind = await _webProtectionService.RestoreQuarantineFile(threat, true, true);
							if (addedKind.HasValue) { // only log telemetry if a FileExclusion was created
								var tagProperties = new List<KeyValuePair<string, string>>() {
									new KeyValuePair<string, string>("module", "threat_protection"),
									new KeyValuePair<string, string>("exclusion_source_type", addedKind.Value.ToString()),
								};
								// Records an "Exclusion Added" event tagged with the module and
								// the exclusion kind returned by the restore.
								_telemetryService.RecordEvent("Exclusion Added", tagProperties, null, TelemetryLevel.Info);
							}
						}
					} catch (Exception e) {
						_logger.LogWarning(e, "Unable to mark quarantine file as safe.");
					}
				});
			} catch (Exception e) {
				_logger.LogWarning(e, "Unable to mark quarantine file as safe.");
			}
		});

		/// <summary>
		/// Clearing everything follows the same pattern as deleting one file: the work is the
		/// Delete button's action.
		/// </summary>
		public DelegateCommand ClearQuarantineCommand => _clearQuarantineCommand ??= new DelegateCommand(() => {
			try {
				var confirmationActions = new List<DialogActionEx>();

                confirmationActions.Add(DialogActionHelper.CreateActionButton(buttonText: Strings.Cancel, value: ButtonResult.Cancel, style: ResourceHelper.CancelButton, isCancel: true));
                
                confirmationActions.Add(DialogActionHelper.CreateActionButton(buttonText: Strings.Delete, value: ButtonResult.OK, style: ResourceHelper.GetStyle("BusySecondaryButton"), isDefault: true, action: () => _webProtectionService.ClearQuarantineAsync()));

                _dialogService.ShowExtendedDialog(title: Strings.ConfirmClearQuarantineTitle, message: Strings.ConfirmClearQuarantineMessage, description: string.Empty, actions: confirmationActions);
            } catch (Exception e) {
				_logger.LogWarning(e, "Unable to clear quarantine files.");
			}
		});
		#endregion


		#region Methods

		/// <summary>
		/// True only when the quarantine tab is selected and ThreatProtectionPro is the current
		/// screen. For example, if the tab was last selected but the user then switched screens,
		/// this is false and new files raise a notification.
		/// </summary>
		private bool IsQuarantineTabInView => _isQuarantineTabSelected && _selectedModule == ScreenType.ThreatProtectionPro;

		private bool ShouldShowQuarantine(object item) {
			// Anything that is not a FileQuarantine is hidden, as well as expired files.
			if (!(item is FileQuarantine quarantineFile) || quarantineFile == null) {
				return false;
			}

			return !quarantineFile.IsExpired;
		}

		private void SubscribeEvents() {
			// update the notification icon (red dot) when vpn selects settings/any other tab
			_aggregator.GetEvent<PubSubEvent<(ScreenType screen, ScreenTab tab, object data)>>()
				.Subscribe(eventData => {
					// Tab events for other screens leave the tab flag unchanged but still run
					// HandleCurrentScreenUpdate.
					if (eventData.screen == ScreenType.ThreatProtectionPro) {
						_isQuarantineTabSelected = eventData.tab == ScreenTab.ThreatProtectionQuarantine;
						// The module is set too, so a tab event alone is enough to bring the
						// quarantine tab into view.
						_selectedModule = ScreenType.ThreatProtectionPro;
					}
					HandleCurrentScreenUpdate();
				}, ThreadOption.UIThread);

			_aggregator.GetEvent<PubSubEvent<ScreenType>>()
				.Subscribe(screen => {
					// A screen change keeps the tab flag from the last tab event. Returning to
					// ThreatProtectionPro with the quarantine tab last selected therefore clears
					// the notification.
					_selectedModule = screen;
					HandleCurrentScreenUpdate();
				} , ThreadOption.UIThread);

			// subscribe to tp agent settings list updates
			_aggregator.GetEvent<PubSubEvent<(ThreatProtectionSettingsType toggleGroup, OperationPhase phase)>>().Subscribe(eventData => {
				IsBusy = eventData.phase == OperationPhase.InProgress; // disable UI elements when user is performing a request
			}, ThreadOption.UIThread);

			// Unlike the aggregator subscriptions above, these plain event handlers run on
			// whichever thread raises the event.
			_webProtectionService.QuarantinedFiles.CollectionChanged += QuarantinedFiles_CollectionChanged;
			_threatProtectionService.AgentStatusChanged += OnAgentStatusChanged;
		}

		private void QuarantinedFiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			// if the quarantine tab is not in view and a new item is added, show the notification
			if (!IsQuarantineTabInView && e.Action == NotifyCollectionChangedAction.Add) {
				ShowNotification = true;
				// Tells the navigation item for ThreatProtectionPro to show its notification.
				_aggregator.GetEvent<PubSubEvent<(ScreenType, NavigationItemNotificationState)>>().Publish((ScreenType.ThreatProtectionPro, NavigationItemNotificationState.ShowAlways));
			}
		}

		private void HandleCurrentScreenUpdate() {
			// user has clicked on threat protection tab, turn off the notification
			if (IsQuarantineTabInView) {
				// When the tab is not in view, nothing happens, so an existing notification stays
				// until the tab is shown.
				ShowNotification = false;
				_aggregator.GetEvent<PubSubEvent<(ScreenType, NavigationItemNotificationState)>>().Publish((ScreenType.ThreatProtectionPro, NavigationItemNotificationState.Hide));
			}
		}

		private void OnAgentStatusChanged(StatusInfo status)
		{
			// Any status other than NoFeaturesEnabled clears the flag.
			IsAllProtectionOff = status.Current == AgentServiceStatus.NoFeaturesEnabled;
		}
		#endregion
	}
}
