/*
 * Drives the user-facing side of the app update state machine. HandleState runs the base handler,
 * then looks up a per-state delegate in _stateHandlers, and returns a StateActionResult that says
 * whether the state was handled and which state comes next. Many handlers only pass their args
 * along to chain states, such as UpdateConfirmed → ValidateUpdate → ValidationSucceeded →
 * ReadyToInstall, while others show Prism dialogs on the WPF dispatcher and turn the dialog
 * callbacks into awaitable results with TaskCompletionSource. Three pieces of state are shared
 * across calls: _isCheckedQuitely, set at CheckStarted, decides whether informational dialogs
 * appear; _checkCompletionSource links the checking window to the check outcome; and
 * _isUpdateNotified makes post-install navigation happen once. Long-running dialogs run on pool
 * threads and feed their outcome back through HandleLazyStateActionAsync.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Extensions;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Services;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Services;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.Updates;
using MELVINIX.Updates.Enums;
using MELVINIX.Updates.Handlers;
using MELVINIX.Updates.Interfaces;
using MELVINIX.Updates.Models;
using CyviNor.Controls;
using CyviNor.Enums;
using CyviNor.Helpers;
using CyviNor.Services;
using CyviNor.ViewModels;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Services.Dialogs;
using System.Windows;
using System.Windows.Threading;
using UILib.Extensions;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace MELVINIX.Core.Modules.Updates.Handlers;

public class AppUpdateUIHandler : DefaultAppUpdateHandler
{
    /// <summary>
    /// Bounds how long the checking window is awaited; when it elapses the window's task yields a
    /// Cancel result, which HandleCheckStartedState treats like a user cancel and turns into
    /// CancelUpdateCheckAsync.
    /// </summary>
    private const int UpdateCheckTimeoutSeconds = 60;
    /// <summary>
    /// Cooldown for a snoozed version during quiet checks. For example, if it was dismissed 6 days
    /// ago the dialog stays suppressed, and at 7 days or more it shows again.
    /// </summary>
    private const int WeeklyUpdateIntervalDays = 7;

    /// <summary>
    /// Driver versions are read once in the constructor, with an empty string when the SDK returns
    /// null, and attached to every "Update Version" telemetry event.
    /// </summary>
    private readonly string _currentCalloutVersion;
    private readonly string _currentOpenvpnVersion;
    private readonly string _currentOpenvpnDcoVersion;

    private readonly IDialogService _dialogService;
    private readonly IEventAggregator _eventAggregator;
    private readonly IShellViewModel _shellViewContext;
    private readonly ITelemetryService _telemetryService;
    private readonly AppUpdateService _appUpdateService;
    private readonly UserAccountService _userAccountService;
    private readonly AppSettingsManager _settingsManager;
    private readonly CommandLineHelper _commandLine;
    private readonly ManagedProductRegistry _managedProductRegistry;
    private readonly UpdateCheckNotificationService _updateCheckNotificationService;
    /// <summary>
    /// Created anew each time the checking window opens and passed into that dialog.
    /// NoUpdateAvailable, UpdateAvailable and CheckError complete it with false. It stays null
    /// until the first visible check, hence the null-conditional calls, and TrySetResult makes a
    /// repeated completion a no-op.
    /// </summary>
    private TaskCompletionSource<bool>? _checkCompletionSource;

    /// <summary>
    /// Maps a state to its UI reaction. A state with no entry gets an empty StateActionResult in
    /// HandleState.
    /// </summary>
    private Dictionary<AppUpdateState, Func<object?, Task<StateActionResult>>> _stateHandlers;

    /// <summary>
    /// Reset to false in HandleInstallingState and set to true by ShowUpdateStatus, so only the
    /// first of the Installing, Installed or spotlight paths navigates to the Updates screen after
    /// an install.
    /// </summary>
    private bool _isUpdateNotified;
    /// <summary>
    /// Holds the last bool received at CheckStarted. When true, the up-to-date message is skipped
    /// and CanShowUpdate applies the snooze rules.
    /// </summary>
    private bool _isCheckedQuitely;

    public AppUpdateUIHandler(ISDKInternal sdk,
               IShellViewModel shellViewModel,
               IDialogService dialogService,
               IEventAggregator eventAggregator,
               ILoggerProvider loggerProvider,
               ITelemetryService telemetryService,
               UserAccountService userAccountService,
               AppUpdateService appUpdateService,
               AppSettingsManager settingsManager,
               CommandLineHelper commandLine,
               ManagedProductRegistry managedProductRegistry,
               UpdateCheckNotificationService updateCheckNotificationService)
        : base(loggerProvider)
    {
        // The SDK is used only here, to subscribe to authentication changes and read driver
        // versions, and it is not stored in a field.
        ArgumentNullException.ThrowIfNull(sdk);
        _shellViewContext = shellViewModel ?? throw new ArgumentNullException(nameof(shellViewModel));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        _userAccountService = userAccountService ?? throw new ArgumentNullException(nameof(userAccountService));
        _appUpdateService = appUpdateService ?? throw new ArgumentNullException(nameof(appUpdateService));
        _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
        _commandLine = commandLine ?? throw new ArgumentNullException(nameof(commandLine));
        _managedProductRegistry = managedProductRegistry ?? throw new ArgumentNullException(nameof(managedProductRegistry));
        _updateCheckNotificationService = updateCheckNotificationService ?? throw new ArgumentNullException(nameof(updateCheckNotificationService));
        ArgumentNullException.ThrowIfNull(loggerProvider);

        sdk.AuthenticationStatusChanged += OnAuthenticationStatusChanged;
        // Spotlight completion arrives as a generic PubSubEvent<object?> and is delivered on the
        // UI thread.
        _eventAggregator.GetEvent<PubSubEvent<object?>>().Subscribe(OnFeatureSpotlightCompletedEvent, ThreadOption.UIThread);
        _currentCalloutVersion = sdk.GetDriverVersion(Driver.Callout)?.ToString() ?? string.Empty;
        _currentOpenvpnVersion = sdk.GetDriverVersion(Driver.OpenVpn)?.ToString() ?? string.Empty;
        _currentOpenvpnDcoVersion = sdk.GetDriverVersion(Driver.OpenDCO)?.ToString() ?? string.Empty;

        // Must run before any HandleState call, because HandleState reads _stateHandlers without a
        // null check.
        CreateStateHandlers();
    }

    public override HandlerPriority HandlerPriority => HandlerPriority.Normal;

    public override async Task<StateActionResult> HandleState(AppUpdateState previousState, AppUpdateState currentState, object? args)
    {
        try
        {
            // The base handler always runs first. The UI handler then runs for the same state even
            // if the base already handled it, so its dialogs and telemetry still happen.
            var result = await base.HandleState(previousState, currentState, args);
            StateActionResult uiResult = _stateHandlers.TryGetValue(currentState, out var handler)
                    ? await handler(args)
                    : new StateActionResult();

            // Runs after the UI handler has finished, so the outcome is reported after any message
            // it shows. It is skipped if the handler throws.
            NotifyUpdateCheckCompletion(previousState, currentState, uiResult);

            // Return the base result when a handler explicitly handles the state,
            // otherwise use the UI-specific handler result
            return result?.IsHandled == true ? result : uiResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in UI state handler");
        }
        // Reached only after an exception, so any failure in the base or UI handler resets the
        // state machine.
        return StateActionResult.Reset;
    }

    private void NotifyUpdateCheckCompletion(AppUpdateState previousState, AppUpdateState currentState,
        StateActionResult result)
    {
        // Only these four terminal states produce an outcome. UpdateAvailable, UpdateConfirmed and
        // the download states report nothing here, so a check that leads to an accepted update
        // never signals completion through this path.
        UpdateCheckOutcome? outcome = currentState switch
        {
            AppUpdateState.NoUpdateAvailable => UpdateCheckOutcome.NoUpdate,
            AppUpdateState.UpdatedSnoozed => UpdateCheckOutcome.UserDismissed,
            AppUpdateState.CheckError => UpdateCheckOutcome.CheckFailed,
            AppUpdateState.CheckCancelled => UpdateCheckOutcome.CheckFailed,
            _ => null
        };

        // Unwraps the nullable outcome. Any state mapped to null ends the method without logging.
        if (outcome is not { } resolvedOutcome)
        {
            return;
        }

        _logger.LogInformation("Update check completed with outcome: {Outcome} (State: {PreviousState} → {CurrentState})",
            resolvedOutcome, previousState, currentState);

        _updateCheckNotificationService.NotifyUpdateCheckCompleted(resolvedOutcome);
    }

    private void AddBreadcrumbs(string data)
    {
        _telemetryService.AddBreadcrumbs(data);
    }

    private void AddBreadcrumbs(IUpdateInfo updateItem, string data)
    {
        // Prefixes update breadcrumbs and includes the download attempt count, so retries of the
        // same update can be told apart in telemetry.
        var info = $"App update - {data} (Attempt={updateItem.DownloadAttempt})";
        _telemetryService.AddBreadcrumbs(info);
    }

    private void AddEvent(string data)
    {
        _telemetryService.RecordEvent(data);
    }

    private void AddEvent(IUpdateInfo updateItem, string status)
    {
        // Every status event for an update carries the from/to versions, the attempt id and the
        // three driver versions captured at construction.
        var eventData = new Dictionary<string, string> {
            { "update_from_version", updateItem.InstalledVersion.ToString() }, // we can not have dots in the event name so, use underscore
            { "update_to_version", updateItem.Version.ToString() }, // we can not have dots in the event name so, use underscore
            { "update_status", status },
            { "update_attempt_id", updateItem.Id.ToString() },
            { "current_callout_driver_version", _currentCalloutVersion },
            { "current_openvpn_driver_version", _currentOpenvpnVersion },
            { "current_openvpn_dco_driver_version", _currentOpenvpnDcoVersion },
        };
        _telemetryService.RecordEvent("Update Version", eventData);
    }

    private async Task<IDialogResult> ShowAvailableUpdatesAsync(IUpdateInfo[] updates)
    {
        var tcs = new TaskCompletionSource<IDialogResult>();

        // Dispatcher.Invoke is synchronous, so the non-modal window is already open before the
        // method awaits. The task completes only when the dialog's close callback fires.
        Application.Current.Dispatcher.Invoke(() =>
        {
            DialogParameters param = new() { { "Updates", updates } };

            _dialogService.Show("UpdatesAvailableView", param, result =>
                tcs.SetResult(result));
        });

        return await tcs.Task;
    }

    private async Task<IDialogResult> ShowCheckForUpdateWindowAsync(TaskCompletionSource taskStarted)
    {
        // RunContinuationsAsynchronously keeps the dialog's continuations from running inline
        // inside the state handler that calls TrySetResult on this source.
        _checkCompletionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
        var tcs = new TaskCompletionSource<IDialogResult>();

        Application.Current.Dispatcher.Invoke(() =>
        {
            DialogParameters param = new()
            {
                { "CheckCompletionSource", _checkCompletionSource }
            };

            _dialogService.Show("CheckingForUpdatesView", param, result =>
                tcs.TrySetResult(result));

            // Signals HandleCheckStartedState that the window is shown, which lets the state
            // machine continue without waiting for the window to close.
            taskStarted.TrySetResult();
        });

        var timeoutResult = new DialogResult(ButtonResult.Cancel);
        // The Cancel result passed here is returned in place of a real dialog result when the
        // timeout wins. The caller cannot tell it apart from a user pressing Cancel.
        return await tcs.CompleteOnTimeout(TimeSpan.FromSeconds(UpdateCheckTimeoutSeconds), timeoutResult);
    }

    private async Task<IDialogResult> ShowDownloadProgressWindowAsync(IProgress<DownloadProgressEventArgs> progressReporter, IUpdateInfo updateInfo)
    {
        var tcs = new TaskCompletionSource<IDialogResult>();

        // Like the other non-modal dialogs, this one receives the progress reporter so it can
        // display progress itself. The returned task completes when the window closes with Retry,
        // Cancel or another button.
        Application.Current.Dispatcher.Invoke(() =>
        {
            DialogParameters param = new()
            {
                { "ProgressReporter", progressReporter },
                { "UpdateInfo", updateInfo }
            };

            _dialogService.Show("DownloadProgressView", param, result =>
                tcs.SetResult(result));
        });

        return await tcs.Task;
    }

    private async Task ShowValidationFailed(ValidationError error)
    {
        // Only an unsupported operating system produces a message; every other validation error is
        // passed over without UI.
        if (error == ValidationError.UnsupportedOperatingSystem)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _dialogService.ShowMessageBox(Strings.OSNotSupported, Strings.RequireNewWindowsVersion, callback: null);
            });
        }
    }

    private async Task<bool> ShowRestartConfirmation()
    {
        var tcs = new TaskCompletionSource<bool>();
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Modal confirmation. OK gives true, and any other button or closing the dialog gives
            // false.
            _dialogService.ShowDialog("RestartConfirmation", new DialogParameters(), (dr) =>
            {
                tcs.SetResult(dr.Result == ButtonResult.OK);
            });
        });

        return await tcs.Task;
    }

    private void CreateStateHandlers()
    {
        // Twenty-one states are mapped here. Some return fixed next states, which forms the chain
        // CheckFinished → UpdateAvailable or NoUpdateAvailable, UpdateConfirmed → ValidateUpdate →
        // ValidationSucceeded → ReadyToInstall, and RetryDownload → DownloadInitiated.
        _stateHandlers = new Dictionary<AppUpdateState, Func<object?, Task<StateActionResult>>>
        {
            { AppUpdateState.CheckStarted, HandleCheckStartedState },
            { AppUpdateState.ReadyToInstall, HandleReadyToInstallState },
            { AppUpdateState.CheckError, HandleCheckErrorState },
            { AppUpdateState.UpdateAvailable, HandleUpdateAvailableState },
            { AppUpdateState.NoUpdateAvailable, HandleNoUpdateAvailableState },
            { AppUpdateState.DownloadFinished, HandleDownloadFinishedState },
            { AppUpdateState.DownloadStarted, HandleDownloadStartedState },
            { AppUpdateState.ValidationFailed, HandleValidationFailedState },
            { AppUpdateState.CheckCancelled, HandleCheckCancelledState },
            { AppUpdateState.CheckFinished, HandleCheckFinishedState },
            { AppUpdateState.UpdatedSnoozed, HandleUpdatedSnoozedState },
            { AppUpdateState.UpdateConfirmed, HandleUpdateConfirmedState },
            { AppUpdateState.ValidateUpdate, HandleValidateUpdateState },
            { AppUpdateState.ValidationSucceeded, HandleValidationSucceededState },
            { AppUpdateState.DownloadInitiated, HandleDownloadInitiatedState },
            { AppUpdateState.RetryDownload, HandleRetryDownloadState },
            { AppUpdateState.DownloadCancelled, HandleDownloadCancelledState },
            { AppUpdateState.DownloadError, HandleDownloadErrorState },
            { AppUpdateState.InstallerRunCancelled, HandleInstallerRunCancelledState },
            { AppUpdateState.Installing, HandleInstallingState },
            { AppUpdateState.Installed, HandleInstalledState }
        };
    }

    private async Task<StateActionResult> HandleNoUpdateAvailableState(object? args)
    {
        // Completes the checking window's source before the message, so a visible checking window
        // can react to the check having ended.
        _checkCompletionSource?.TrySetResult(false);
        await ShowVersionUptoDateMessage();
        return StateActionResult.Reset;
    }

    private async Task<StateActionResult> HandleUpdateAvailableState(object? args)
    {
        _checkCompletionSource?.TrySetResult(false);
        // Expects the AppUpdateContext[] that HandleCheckFinishedState forwards. Anything else
        // yields an unhandled empty result.
        if (args is not AppUpdateContext[] updates)
        {
            _logger.LogError("Invalid state data. {update}", args);
            return new StateActionResult();
        }

        // Distinct names for product with update available show check
        var productNames = updates
            .SelectMany(u => u.LatestUpdate.ProductSuitInfo.Products)
            .Where(product => product.Status == VersionCheckStatus.Outdated)
            .Select(p => p.Name)
            .Distinct()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // check if the user has access to the product. otherwise do not show update dialog
        bool hasAccess = updates.SelectMany(monitor => monitor.Source.ProductConfig)
            .Any(config => productNames.Contains(config.Name) && _userAccountService.HasAccess(config.ProductAccess));

        if (!hasAccess)
        {
            _logger.LogError("Skipping update. User does not have enough right. {UserProducts}", _userAccountService.UserProducts);
            // Surface a friendly "up to date" message so the user
            // is not left wondering whether clicking Check for Updates did anything,
            // while still avoiding the actionable UpdaterWindow.
            await ShowVersionUptoDateMessage();
            // Marked as handled with NotStarted and null args, so no later state sees the update
            // list.
            return new StateActionResult(true, AppUpdateState.NotStarted, null);
        }

        // Despite its name, this holds the LatestUpdate of every context, not only the accessible
        // ones. It becomes the args of the next state.
        var filteredUpdates = updates.Select(item => item.LatestUpdate).ToArray();

        foreach (var item in filteredUpdates)
        {
            // A product requires an update, so set the flag accordingly
            _appUpdateService.SetAppStatus(item.AppName, updateAvailable: true);
        }

        // Stays NotStarted when the dialog is suppressed, so a snoozed or empty update set ends
        // the flow without user action.
        AppUpdateState nextState = AppUpdateState.NotStarted;

        // handling when update available state is handled by ReadyToInstall state
        // so do not show available update in those cases
        if (CanShowUpdate(filteredUpdates))
        {
            var result = await ShowAvailableUpdatesAsync(filteredUpdates);
            // OK confirms and leads into validation, and Ignore records a snooze. Closing or any
            // other button returns to NotStarted.
            nextState = result.Result switch
            {
                ButtonResult.OK => AppUpdateState.UpdateConfirmed,
                ButtonResult.Ignore => AppUpdateState.UpdatedSnoozed,
                _ => AppUpdateState.NotStarted
            };
        }

        return new StateActionResult(true, nextState, filteredUpdates);
    }

    private bool CanShowUpdate(IUpdateInfo[] updates)
    {
        // Null or empty arrays never show a dialog.
        if (updates == null || updates.Length == 0)
        {
            return false;
        }

        if (!_isCheckedQuitely)
        {
            // Manual check or initial startup check
            return true;
        }

        // Read fresh on every quiet check, so a snooze saved by HandleUpdatedSnoozedState takes
        // effect on the next quiet check.
        var settings = _settingsManager?.Settings?.UpdateSettings;
        if (settings == null)
        {
            return true; // Can't verify snooze state, fallback to showing
        }

        var appUpdate = updates.FirstOrDefault(item => item.AppName.Equals(Strings.ApplicationName, StringComparison.OrdinalIgnoreCase));
        var productSuit = appUpdate?.ProductSuitInfo;
        // During a quiet check, updates that do not include the main application never show the
        // dialog.
        if (productSuit == null)
        {
            return false;
        }

        // Check if this specific version is snoozed
        bool isSameVersion = productSuit.Version == settings.LastSnoozedVersion;
        // For example, with the same version snoozed and dismissed 3 days ago, the dialog is
        // suppressed; at 8 days, or for any newer version, it is shown.
        bool isCooldownActive = settings.LastUpdateNotificationDismissed.HasValue &&
                                 (DateTime.UtcNow - settings.LastUpdateNotificationDismissed.Value) < TimeSpan.FromDays(WeeklyUpdateIntervalDays);

        if (isSameVersion && isCooldownActive)
        {
            _logger.LogInformation("Update version {Version} is snoozed. Suppressing UI dialog.", productSuit.Version);
            return false;
        }

        return true;
    }

    private Task<StateActionResult> HandleReadyToInstallState(object? args)
    {
        if (args is IUpdateInfo[] updates)
        {
            // Records the "Started" event only when the list has a main application entry whose
            // suite contains the main application product. The state always resets afterwards.
            var appUpdate = updates?.FirstOrDefault(item => item.AppName.Equals(Strings.ApplicationName, StringComparison.OrdinalIgnoreCase));
            if (appUpdate?.ProductSuitInfo?.GetProduct(Strings.ApplicationName) != null)
            {
                AddEvent(appUpdate, "Started");
            }
        }
        return Task.FromResult(StateActionResult.Reset);
    }

    private async Task<StateActionResult> HandleCheckErrorState(object? args)
    {
        // Unlike the up-to-date message, this error box is shown in quiet mode too.
        _checkCompletionSource?.TrySetResult(false);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            _dialogService.ShowMessageBox(Strings.UpdaterWindowTitle, Strings.ShowCannotDownloadAppcastText, callback: null);
        });

        return StateActionResult.Reset;
    }

    private async Task<StateActionResult> HandleDownloadFinishedState(object? args)
    {
        // DownloadResult contains the details of executable
        if (args is DownloadResult result)
        {
            AddBreadcrumbs(result.Update, "Download finished");
            // Waits on the modal confirmation. The DownloadResult is forwarded in both branches,
            // so installer-run and cancel handlers receive the same object.
            bool canRunDownloadedFile = await ShowRestartConfirmation();
            // Lock the UI with modal so that user can't use the rest of the app while installing
            if (canRunDownloadedFile)
            {
                // Shows progress before returning the confirmed state, so the shell already shows
                // progress when the installer-run state is handled.
                _shellViewContext.ShowProgress(Strings.LaunchingInstaller);
                return new StateActionResult(true, AppUpdateState.InstallerRunConfirmed, result);
            }

            return new StateActionResult(true, AppUpdateState.InstallerRunCancelled, result);
        }

        // Args of any other type leave the state unhandled.
        return new StateActionResult();
    }

    private async Task<StateActionResult> HandleCheckStartedState(object? args)
    {
        AddBreadcrumbs("Checking for app updates");
        AddEvent("Check For Updates");

        // A non-bool argument leaves _isCheckedQuitely at its previous value and shows no window.
        if (args is bool checkQuitely)
        {
            _isCheckedQuitely = checkQuitely;
            // In quite check mode, do not show the progress window
            if (!checkQuitely)
            {
                var taskStarted = new TaskCompletionSource();
                // The window is awaited on a pool thread while this handler waits only for
                // taskStarted. A Cancel or timeout result later cancels the running check through
                // the update service.
                _ = Task.Run(async () =>
                {
                    var result = await ShowCheckForUpdateWindowAsync(taskStarted);
                    if (result.Result == ButtonResult.Cancel)
                    {
                        await _appUpdateService.CancelUpdateCheckAsync();
                    }
                });
                await taskStarted.Task;
            }
        }

        return new StateActionResult();
    }

    private Task<StateActionResult> HandleDownloadStartedState(object? args)
    {
        // Run on background thread so that the UI is not locked
        _ = Task.Run(async () =>
        {
            try
            {
                // Expects an object[] whose first element is the progress reporter and whose
                // second is the update. Any other shape makes the task do nothing.
                if (args is object[] data &&
                    data.Length >= 2 &&
                    data[0] is IProgress<DownloadProgressEventArgs> progressReporter &&
                    data[1] is IUpdateInfo updateInfo)
                {
                    AddBreadcrumbs(updateInfo, "Download started");
                    var result = await ShowDownloadProgressWindowAsync(progressReporter, updateInfo);
                    // Retry leads to RetryDownload and Cancel to DownloadCancelled. Any other
                    // close result produces no follow-up state from here.
                    AppUpdateState? action = result.Result switch
                    {
                        ButtonResult.Retry => AppUpdateState.RetryDownload,
                        ButtonResult.Cancel => AppUpdateState.DownloadCancelled,
                        _ => null
                    };

                    if (action != null)
                    {
                        // Performing action here since 'ReadyToInstall' state flow doesn't contain all the info we need
                        var stateResult = new StateActionResult(true, action.Value, updateInfo);
                        await _appUpdateService.HandleLazyStateActionAsync(stateResult);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while handling download started state");
                // Any failure inside the background task, including in the dialog, resets the
                // state machine.
                await _appUpdateService.HandleLazyStateActionAsync(StateActionResult.Reset);
            }
        });

        return Task.FromResult(new StateActionResult());
    }

    private async Task<StateActionResult> HandleValidationFailedState(object? args)
    {
        // The validation error is expected as the last array element. An empty array makes Last
        // throw, which HandleState catches and turns into Reset.
        if (args is object[] data &&
            data.Last() is ValidationError error)
        {
            await ShowValidationFailed(error);
        }

        return await Task.FromResult(StateActionResult.Reset);
    }

    private Task<StateActionResult> HandleCheckCancelledState(object? args) => Task.FromResult(StateActionResult.Reset);

    private Task<StateActionResult> HandleCheckFinishedState(object? args)
    {
        AppUpdateState state = AppUpdateState.NoUpdateAvailable;
        // For example, an empty array or null args leads to NoUpdateAvailable. The original args
        // are passed on either way, and HandleUpdateAvailableState relies on them being
        // AppUpdateContext[].
        if (args is AppUpdateContext[] updates && updates.Length > 0)
        {
            // There were updates
            state = AppUpdateState.UpdateAvailable;
        }
        var retVal = new StateActionResult(true, state, args);
        return Task.FromResult(retVal);
    }

    private Task<StateActionResult> HandleUpdatedSnoozedState(object? args)
    {
        string info = "App update - Remind later";
        AddBreadcrumbs(info);
        if (args is IUpdateInfo[] updates)
        {
            var appUpdate = updates.FirstOrDefault(item => item.AppName.Equals(Strings.ApplicationName, StringComparison.OrdinalIgnoreCase));
            // Only the main application's suite version is stored, so CanShowUpdate compares that
            // same version on later quiet checks.
            if (appUpdate?.ProductSuitInfo is IProductSuit productSuit)
            {
                var snoozedVersion = productSuit.Version;
                var settings = _settingsManager?.Settings?.UpdateSettings;
                if (settings != null)
                {
                    settings.LastSnoozedVersion = snoozedVersion;
                    // The UTC timestamp starts the seven-day cooldown that CanShowUpdate measures
                    // against DateTime.UtcNow.
                    settings.LastUpdateNotificationDismissed = DateTime.UtcNow;

                    // Committing settings directly guarantees that the snoozed version
                    // and the dismissal timestamp persist across application restarts and updates.
                    _settingsManager.Save();
                    _logger.LogInformation("Successfully saved snooze state for version {Version}", snoozedVersion);
                }
            }
        }
        else
        {
            _logger.LogWarning("HandleUpdatedSnoozedState received unexpected arguments of type {Type}", args?.GetType().Name);
        }
        return Task.FromResult(StateActionResult.Reset);
    }

    private Task<StateActionResult> HandleUpdateConfirmedState(object? args)
    {
        // These pass-through handlers only advance the state and forward args unchanged, so the
        // update list from UpdateAvailable reaches ReadyToInstall.
        var retVal = new StateActionResult(true, AppUpdateState.ValidateUpdate, args);
        return Task.FromResult(retVal);
    }

    private Task<StateActionResult> HandleValidateUpdateState(object? args)
    {
        var retVal = new StateActionResult(true, AppUpdateState.ValidationSucceeded, args);
        return Task.FromResult(retVal);
    }

    private Task<StateActionResult> HandleValidationSucceededState(object? args)
    {
        var retVal = new StateActionResult(true, AppUpdateState.ReadyToInstall, args);
        return Task.FromResult(retVal);
    }

    private Task<StateActionResult> HandleDownloadInitiatedState(object? args)
    {
        // The download is started and not awaited, so this handler returns an unhandled result
        // while it runs.
        if (args is IUpdateInfo appUpdate)
        {
            // On background thread download the update and report the progress, so that the UI is not locked
            _ = _appUpdateService.DownloadUpdateAsync(appUpdate);
        }

        return Task.FromResult(new StateActionResult());
    }

    private Task<StateActionResult> HandleRetryDownloadState(object? args)
    {
        if (args is IUpdateInfo appUpdate)
        {
            AddBreadcrumbs(appUpdate, "Retry download");
        }
        // Loops back to DownloadInitiated with the same update, which starts a new download
        // through HandleDownloadInitiatedState.
        var retVal = new StateActionResult(true, AppUpdateState.DownloadInitiated, args);
        return Task.FromResult(retVal);
    }

    private Task<StateActionResult> HandleDownloadCancelledState(object? args)
    {
        if (args is IUpdateInfo appUpdate)
        {
            AddBreadcrumbs(appUpdate, "Download cancelled");
            AddEvent(appUpdate, "Cancelled");
        }

        // Cancelling a download records the "Cancelled" status event and ends the flow with Reset.
        return Task.FromResult(StateActionResult.Reset);
    }

    private Task<StateActionResult> HandleDownloadErrorState(object? args)
    {
        if (args is DownloadResult result)
        {
            // The error may be null, in which case the breadcrumb ends with an empty message. The
            // state is left unhandled.
            AddBreadcrumbs(result.Update, "Download failed: " + result.Error?.Message);
            _logger.LogInformation("Download error: {error}", result.Error);
        }

        return Task.FromResult(new StateActionResult());
    }

    private Task<StateActionResult> HandleInstallerRunCancelledState(object? args)
    {
        if (args is DownloadResult result &&
            result.Update is IUpdateInfo appUpdate)
        {
            // Records the same "Cancelled" status as a cancelled download, using the update inside
            // the DownloadResult.
            AddEvent(appUpdate, "Cancelled");
        }

        return Task.FromResult(StateActionResult.Reset);
    }

    private Task<StateActionResult> HandleInstallingState(object? args)
    {
        // Cleared on every install, so the navigation below or in a later Installed state can run
        // again for this install.
        _isUpdateNotified = false;
        AddBreadcrumbs("Installing update");

        if (args is ProductStatusInfo productInfo)
        {
            _logger.LogInformation("Installing: Navigating to update tab to show the status for the app {appName}", productInfo.ProductAccess);
            // Only update actions navigate. The navigation is queued on the dispatcher without
            // awaiting, and it uses no balloon notification.
            if (productInfo.CurrentAction == RequestAction.Update)
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ShowUpdateStatus(false);
                });
            }
        }

        return Task.FromResult(new StateActionResult());
    }

    private Task<StateActionResult> HandleInstalledState(object? args)
    {
        //If its an Identity prod get updated, then show the notification
        if (args is string productName && productName.Equals(Strings.ApplicationName, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Installed: Navigating to update tab to show the status for the app {appName}", args);
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ShowUpdateStatus(true);
            });
        }
        return Task.FromResult(StateActionResult.Reset);
    }

    private void OnAuthenticationStatusChanged(object? sender, AuthenticationStatus authStatus)
    {
        // Queued at ApplicationIdle so it runs after pending UI work. Null-conditionals skip it
        // when no application or dispatcher is available.
        Application.Current?.Dispatcher?.InvokeAsync(async () =>
        {
            try
            {
                // If the application was successfully installed (auto updated) and the spotlight was seen, show the update notification
                // Check whether Threat Protection UpdatePending is also true - if so, don't proceed
                if (authStatus == AuthenticationStatus.Authenticated
                    && _commandLine.IsAutoUpdated
                    && _settingsManager.Settings.SpotlightSeenVersion >= ApplicationHelper.GetProductVersion().WithoutRevision())
                {
                    var isUpdatePending = await IsThreatProtectionUpdatePending();
                    _logger.LogInformation("MELVINIX installed successfully. Checking TP updating pending state {IsPending}...", isUpdatePending);

                    if (!isUpdatePending)
                    {
                        var result = new StateActionResult(true, AppUpdateState.Installed, Strings.ApplicationName);
                        // Fed back as a lazily handled Installed state, which reaches
                        // HandleInstalledState and from there ShowUpdateStatus(true).
                        _ = _appUpdateService.HandleLazyStateActionAsync(result);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception in AppUpdateUIHandler.OnAuthenticationStatusChanged handler.");
            }
        }, DispatcherPriority.ApplicationIdle);
    }

    private async Task<bool> IsThreatProtectionUpdatePending()
    {
        try
        {
            // Builds the registry key from the managed products path and the WebProtection product
            // access name.
            var registryKey = $@"{ApplicationHelper.CompleteManagedProductsRegistryPath}\{ProductAccess.WebProtection}";
            var status = await _managedProductRegistry.GetInstallationStatusAsync(registryKey);
            // A missing status or any read failure counts as not pending, so an error never blocks
            // the post-update notification.
            return status?.IsPendingUpdate ?? false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while reading threat protection is pending update value");
        }
        return false;
    }

    private void OnFeatureSpotlightCompletedEvent(object? args)
    {
        // If the application was successfully installed (auto updated) and the spotlight was seen, show the update notification
        // Check whether Threat Protection UpdatePending is also true - if so, don't proceed
        if (_commandLine.IsAutoUpdated)
        {
            _ = Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                var isUpdatePending = await IsThreatProtectionUpdatePending();
                _logger.LogInformation("Spotlight completed. Checking TP updating pending state {IsPending}...", isUpdatePending);

                ShowUpdateStatus(!isUpdatePending);
            });
        }
    }

    // After an update is performed, create a notification and then hightlight the update window
    private void ShowUpdateStatus(bool showNotification)
    {
        // The first call after an install wins. Later calls from the auth, spotlight or state
        // paths do nothing until HandleInstallingState clears the flag.
        if (!_isUpdateNotified)
        {
            _isUpdateNotified = true;
            // Selects the Information module and then the Updates screen within it.
            _eventAggregator.GetEvent<CyviNor.Events.SelectedModuleEvent>().Publish(ScreenType.Information);
            _eventAggregator.GetEvent<PubSubEvent<NavigationScreen>>().Publish(NavigationScreen.Updates);
            if (showNotification)
            {
                NotificationIcon.ShowImmediate(Strings.BalloonNotificationTitle, Strings.UpdateSuccess, System.Windows.Forms.ToolTipIcon.Info);
            }
        }
    }

    private async Task ShowVersionUptoDateMessage()
    {
        // Quiet checks skip the message, so background checks that find nothing stay silent.
        if (!_isCheckedQuitely)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _dialogService.ShowMessageBox(Strings.UpdaterWindowTitle, Strings.ShowVersionIsUpToDateText, callback: null);
            });
        }
    }
}
