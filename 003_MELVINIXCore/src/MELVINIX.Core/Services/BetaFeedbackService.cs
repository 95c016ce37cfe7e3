/*
 * Drives a one-time feedback prompt for the WebProtection product and one reminder, using a single
 * one-shot timer that is re-armed after every evaluation. Persisted state lives in the settings'
 * ThreatProtection section (install completion date, FeedbackState, first-prompt date), plus an
 * in-memory install date for the current session. Product status events set or clear that state,
 * and each also re-arms or stops the timer. Start must be called before any timer is created, and
 * Dispose ends scheduling for good. Settings reads and writes go through _stateLock, while the
 * timer and its lifecycle flags go through _timerLock.
 */
using System.Threading;
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Enums;
using MELVINIX.Orchestrator.Core.Events;
using MELVINIX.Orchestrator.Core.Services;
using CyviNor.Controls;
using CyviNor.Services;
using CyviNor.Settings;
using Microsoft.Extensions.Logging;
using UILib.Utils;

namespace MELVINIX.Core.Services;

public class BetaFeedbackService : IDisposable
{
    /// <summary>
    /// The first prompt is due this many days after install completion, and also this many days
    /// after an install seen in the current session.
    /// </summary>
    private const int FirstPromptDays = 5;
    /// <summary>
    /// The reminder is due this many days after the first prompt was shown.
    /// </summary>
    private const int ReminderPromptDays = 3;
    /// <summary>
    /// Slack for clock skew. Stored timestamps up to this many minutes ahead of UtcNow are still
    /// accepted as valid.
    /// </summary>
    private const int FutureTimestampToleranceMinutes = 5;

    private readonly AppSettingsManager _settingsManager;
    private readonly UserAccountService _userAccountService;
    private readonly IManagedProductStatusService _managedProductStatusService;
    private readonly ILogger _logger;

    private Timer? _feedbackTimer;
    /// <summary>
    /// Re-entrancy flag for the timer callback, read and written only through Interlocked. It is 1
    /// while an evaluation runs and 0 otherwise.
    /// </summary>
    private int _isExecuting = 0;
    private bool _isDisposed;
    private bool _started;
    /// <summary>
    /// Set when an install completes while this process is running and cleared on uninstall. It is
    /// never persisted, so after a restart only the stored install date counts.
    /// </summary>
    private DateTime? _sessionInstallCompletedOn;

    // Lock for UI state and settings mutations (timer callbacks run on thread pool threads)
    private readonly object _stateLock = new object();

    // Lock to protect _feedbackTimer from concurrent access across callbacks and event handlers
    private readonly object _timerLock = new object();

    /// <summary>
    /// The status subscription is made here, not in Start, so installs and uninstalls are recorded
    /// even before Start. ScheduleNextCheck returns early until Start has run.
    /// </summary>
    public BetaFeedbackService(
        ILoggerProvider loggerProvider,
        AppSettingsManager settingsManager,
        UserAccountService userAccountService,
        IManagedProductStatusService managedProductStatusService)
    {
        ArgumentNullException.ThrowIfNull(loggerProvider, nameof(loggerProvider));
        ArgumentNullException.ThrowIfNull(settingsManager, nameof(settingsManager));
        ArgumentNullException.ThrowIfNull(userAccountService, nameof(userAccountService));
        ArgumentNullException.ThrowIfNull(managedProductStatusService, nameof(managedProductStatusService));

        _logger = loggerProvider.CreateLogger(nameof(BetaFeedbackService));
        _settingsManager = settingsManager;
        _userAccountService = userAccountService;
        _managedProductStatusService = managedProductStatusService;

        // Subscribe to managed product status events for tracking Install and Uninstall operations.
        _managedProductStatusService.StatusChanged += OnManagedProductStatusChanged;
    }

    /// <summary>
    /// Stops the feedback timer without permanently disabling the service.
    /// </summary>
    public void Stop()
    {
        lock (_timerLock)
        {
            // The timer is suspended but kept, so ScheduleNextCheck can re-arm it with Change
            // instead of creating a new one.
            _feedbackTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    public void Dispose()
    {
        // Unsubscribing first stops event handlers from arming the timer while it is being torn
        // down.
        _managedProductStatusService.StatusChanged -= OnManagedProductStatusChanged;

        lock (_timerLock)
        {
            // ScheduleNextCheck and OnFeedbackTimerElapsed both test this flag under _timerLock,
            // so no work happens on a disposed timer.
            _isDisposed = true;
            _feedbackTimer?.Dispose();
            _feedbackTimer = null;
        }
    }

    public void Start()
    {
        lock (_timerLock)
        {
            // A second Start, or a Start after Dispose, does nothing. The flag is set under the
            // timer lock so it cannot race with ScheduleNextCheck.
            if (_started || _isDisposed) return;
            _started = true;
        }

        if (_userAccountService.HasAccess(ProductAccess.WebProtection))
        {
            // Stored state that has no install date gets a baseline here, so GetNextTriggerDelay
            // has something to count from.
            SeedInstallCompletedDateIfMissing();
        }

        ScheduleNextCheck();
    }

    private void ScheduleNextCheck()
    {
        try
        {
            lock (_timerLock)
            {
                // Every path that re-arms the timer goes through here. Before Start, or after
                // Dispose, nothing is scheduled.
                if (!_started || _isDisposed) return;

                // Losing the entitlement suspends the timer instead of arming it, so no prompt can
                // fire for a user without WebProtection.
                if (!_userAccountService.HasAccess(ProductAccess.WebProtection))
                {
                    Stop();
                    return;
                }

                // MaxValue is the signal that nothing is left to prompt for. Otherwise the delay
                // is zero or more, and zero fires the callback at once.
                var delay = GetNextTriggerDelay();

                if (delay == TimeSpan.MaxValue)
                {
                    Stop();
                    return;
                }

                // The timer is always one-shot, with an infinite period. OnFeedbackTimerElapsed
                // arms the next run itself after each evaluation.
                if (_feedbackTimer == null)
                    _feedbackTimer = new Timer(OnFeedbackTimerElapsed, null, delay, Timeout.InfiniteTimeSpan);
                else
                    _feedbackTimer.Change(delay, Timeout.InfiniteTimeSpan);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scheduling next feedback check.");
        }
    }

    private void OnFeedbackTimerElapsed(object? state)
    {
        lock (_timerLock)
        {
            // Dispose may have run after the callback was queued. The check is taken under the
            // same lock Dispose uses.
            if (_isDisposed) return;
        }

        // Guard against re-entrancy if a previous invocation is still running
        if (Interlocked.CompareExchange(ref _isExecuting, 1, 0) == 1)
        {
            // A skipped overlapping call does not reschedule. The invocation that is still running
            // re-arms the timer in its finally block.
            return;
        }

        try
        {
            EvaluateFeedback();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during feedback evaluation.");
        }
        finally
        {
            Interlocked.Exchange(ref _isExecuting, 0);
            // The flag is cleared before rescheduling so the next run can get in. Rescheduling
            // happens even when the evaluation threw.
            ScheduleNextCheck();
        }
    }

    private void OnManagedProductStatusChanged(object? sender, ProductStatusChangedEventArgs e)
    {
        // Only track installs and uninstalls for feedback state management.
        // Other operations (ToggleEnable, ToggleDisable) are not feedback-relevant.
        var statusInfo = e?.StatusInfo;
        // Only successful, completed WebProtection operations pass this filter. Failed or
        // in-progress events and other products change nothing.
        if (statusInfo == null || statusInfo.ProductAccess != ProductAccess.WebProtection || statusInfo.CurrentPhase != OperationPhase.Completed || statusInfo.IsError)
            return;

        try
        {
            switch (statusInfo.CurrentAction)
            {
                case RequestAction.Install:
                    RecordInstallCompleted();
                    break;
                case RequestAction.Uninstall:
                    ResetFeedbackTracking();
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling managed product status change for feedback tracking.");
        }
    }

    /// <summary>
    /// Records the threat protection installation completion date.
    /// If no install completion date has been recorded yet (fresh install),
    /// this sets it and resets the feedback state.
    /// If an install completion date already exists (re-install after uninstall),
    /// the original value is preserved so the feedback evaluation does not restart
    /// unless an uninstall action is observed.
    /// </summary>
    private void RecordInstallCompleted()
    {
        var recordedAtUtc = DateTime.UtcNow;
        var isNewInstallCompletion = false;

        lock (_stateLock)
        {
            var ts = _settingsManager.Settings.ThreatProtection;
            // The session date is refreshed on every install, even when the stored date is kept.
            // GetNextTriggerDelay and EvaluateFeedback then wait a full FirstPromptDays from this
            // install while the state is None.
            _sessionInstallCompletedOn = recordedAtUtc;

            // Only reset if there's no existing completion date.
            if (ts.InstallCompletedOn == null)
            {
                ts.InstallCompletedOn = recordedAtUtc;
                ts.FeedbackState = FeedbackState.None;
                ts.FirstFeedBackNotificationShownDate = null;
                _settingsManager.Save();

                isNewInstallCompletion = true;
            }
        }

        if (isNewInstallCompletion)
        {
            _logger.LogInformation(
                "Threat protection install completed at {Date:O}; feedback window starts from there.",
                recordedAtUtc);
        }
        else
        {
            _logger.LogInformation(
                "Threat protection install completed but an install date is already recorded; keeping the existing feedback window.");
        }

        // After a reinstall this arms the timer against the new session date. Before Start it
        // returns without scheduling.
        ScheduleNextCheck();
    }

    /// <summary>
    /// Clears stored install-completion date and resets feedback state,
    /// allowing the full feedback cycle to restart on the next install.
    /// </summary>
    private void ResetFeedbackTracking()
    {
        var stateChanged = false;
        lock (_stateLock)
        {
            var ts = _settingsManager.Settings.ThreatProtection;
            _sessionInstallCompletedOn = null;

            // Settings are saved only when something actually differs from the cleared state,
            // which avoids needless writes on repeated uninstalls.
            if (ts.InstallCompletedOn != null || ts.FirstFeedBackNotificationShownDate != null || ts.FeedbackState != FeedbackState.None)
            {
                ts.InstallCompletedOn = null;
                ts.FeedbackState = FeedbackState.None;
                ts.FirstFeedBackNotificationShownDate = null;
                _settingsManager.Save();
                stateChanged = true;
            }
        }

        if (stateChanged)
        {
            _logger.LogInformation("Threat protection uninstalled; cleared feedback tracking so a reinstall restarts the window.");
        }

        // Scheduling stays stopped until the next install completion calls ScheduleNextCheck.
        // _started is still true, so that call can re-arm the timer.
        Stop();
    }

    /// <summary>
    /// Seeds InstallCompletedOn with FirstFeedBackNotificationShownDate when missing.
    /// This preserves prior "date stamp" installs while enabling consistent baseline tracking.
    /// </summary>
    private void SeedInstallCompletedDateIfMissing()
    {
        DateTime? seededDate = null;
        lock (_stateLock)
        {
            var ts = _settingsManager.Settings.ThreatProtection;
            if (!ts.InstallCompletedOn.HasValue)
            {
                // An older first-prompt date becomes the baseline when present, otherwise the
                // current time. With no prior prompt, the first one is due FirstPromptDays from
                // now.
                seededDate = ts.FirstFeedBackNotificationShownDate ?? DateTime.UtcNow;
                ts.InstallCompletedOn = seededDate;
                _settingsManager.Save();
            }
        }

        if (seededDate.HasValue)
        {
            _logger.LogInformation(
                "No recorded threat protection install date; seeding {Date:O}.",
                seededDate.Value);
        }
    }

    private TimeSpan GetNextTriggerDelay()
    {
        // Bad first-prompt dates are repaired before they are read, so a corrupt value cannot push
        // the trigger into the future or the past.
        RepairInvalidFirstShownDate();
        var (installCompletedOn, feedbackState, firstShownOn, sessionInstallCompletedOn) = ReadState();
        // With no install date, or once the state is at or past ReminderShown in the enum's
        // numeric order, nothing is scheduled. Clicked is handled in the switch below.
        if (installCompletedOn == null || feedbackState >= FeedbackState.ReminderShown)
            return TimeSpan.MaxValue;

        // Example: install completed on day 0 in state None triggers on day 5. If the first prompt
        // was shown on day 5, the state is FirstShown and the reminder is due on day 8. A missing
        // first-prompt date falls back to the install date.
        var nextTriggerOn = feedbackState switch
        {
            FeedbackState.None => installCompletedOn.Value.AddDays(FirstPromptDays),

            FeedbackState.FirstShown => (firstShownOn ?? installCompletedOn.Value).AddDays(ReminderPromptDays),

            FeedbackState.Clicked or FeedbackState.ReminderShown => (DateTime?)null,

            _ => throw new InvalidOperationException($"Unexpected FeedbackState: {feedbackState}")
        };

        if (nextTriggerOn == null)
            return TimeSpan.MaxValue;

        // For a reinstall, the later of the two dates wins. With the stored install on day 0 and a
        // session install on day 2, the trigger is max(day 5, day 7), which is day 7.
        if (feedbackState == FeedbackState.None && sessionInstallCompletedOn != null)
        {
            var minimumSessionTrigger = sessionInstallCompletedOn.Value.AddDays(FirstPromptDays);
            if (minimumSessionTrigger > nextTriggerOn.Value)
                nextTriggerOn = minimumSessionTrigger;
        }

        var remaining = nextTriggerOn.Value - DateTime.UtcNow;
        // A trigger already in the past is clamped to zero, so the timer fires right away, for
        // example after the app was closed past the due date.
        return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
    }

    private void EvaluateFeedback()
    {
        // The entitlement is checked again at fire time, because access can change between
        // scheduling and firing.
        if (!_userAccountService.HasAccess(ProductAccess.WebProtection))
        {
            _logger.LogDebug("Feedback skipped: user does not have WebProtection entitlement.");
            Stop();
            return;
        }

        var (installCompletedOn, feedbackState, firstShownOn, sessionInstallCompletedOn) = ReadState();
        var nowUtc = DateTime.UtcNow;

        if (installCompletedOn == null)
        {
            _logger.LogWarning("Feedback skipped: no threat protection install completion has been recorded.");
            return;
        }

        // A future install date skips this evaluation without changing state. The finally block in
        // OnFeedbackTimerElapsed still reschedules.
        if (installCompletedOn > nowUtc.AddMinutes(FutureTimestampToleranceMinutes))
        {
            _logger.LogWarning("Feedback skipped: install timestamp is in the future. InstallTime={InstallTime}, Now={Now}", installCompletedOn, nowUtc);
            return;
        }

        var daysSinceInstall = (nowUtc - installCompletedOn.Value).TotalDays;
        // With no recorded first prompt, the reminder counts from the install date instead.
        var daysSinceFirstShown = firstShownOn != null ? (nowUtc - firstShownOn.Value).TotalDays : daysSinceInstall;
        // MaxValue makes the session condition always true when no install was seen in this
        // session, so only the stored date decides.
        var timeSinceSessionInstall = sessionInstallCompletedOn != null
            ? (nowUtc - sessionInstallCompletedOn.Value).TotalDays
            : double.MaxValue;

        _logger.LogDebug("Evaluating feedback. State={State}, DaysSinceInstall={Days:F1}, SessionInstallCompletedOn={SessionInstall:O}",
            feedbackState, daysSinceInstall, sessionInstallCompletedOn);

        // Both thresholds must be met. With a stored install 10 days ago but a session install 1
        // day ago, the first prompt waits 4 more days.
        var shouldShowFirst = feedbackState == FeedbackState.None
                              && daysSinceInstall >= FirstPromptDays
                              && timeSinceSessionInstall >= FirstPromptDays;
        var shouldShowReminder = feedbackState == FeedbackState.FirstShown
                                  && daysSinceFirstShown >= ReminderPromptDays;

        // Claim the prompt slot atomically before showing the notification to prevent duplicate notifications.
        if (shouldShowFirst && TryClaimPrompt(FeedbackState.None, FeedbackState.FirstShown, nowUtc))
        {
            // TryClaimPrompt has already moved the state to FirstShown and stamped nowUtc as the
            // first-prompt date. A concurrent evaluation that finds the state changed will not
            // show a second notification.
            _logger.LogInformation("Showing first feedback notification (Day {Day}).", FirstPromptDays);
            ShowFeedbackUI();
        }
        else if (shouldShowReminder && TryClaimPrompt(FeedbackState.FirstShown, FeedbackState.ReminderShown, firstShownOn: null))
        {
            _logger.LogInformation("Showing feedback reminder notification (Day {Day}).", ReminderPromptDays);
            ShowFeedbackUI();
            // After the reminder the cycle is over. The rescheduling in the finally block also
            // sees ReminderShown and stops.
            Stop();
        }
    }

    /// <summary>
    /// Shows a notification to the user asking for feedback.
    /// </summary>
    private void ShowFeedbackUI()
    {
        NotificationIcon.ShowInfo(
            title: Strings.AppNameAlias,
            message: Strings.ThreatProtectionFeedbackRequest,
            action: () =>
            {
                // The click handler runs whenever the user acts on the notification. Clicked makes
                // GetNextTriggerDelay return MaxValue, so no further prompt is scheduled.
                UpdateState(FeedbackState.Clicked);
                ProcessUtils.LaunchUrl(Strings.ThreatProtectionFeedbackUrl);
                Stop();
            });
    }

    /// <summary>
    /// A compare-and-set on the persisted state under _stateLock. It returns false without writing
    /// when the state is no longer the expected one, and only the caller that gets true shows a
    /// prompt.
    /// </summary>
    private bool TryClaimPrompt(FeedbackState expected, FeedbackState next, DateTime? firstShownOn)
    {
        lock (_stateLock)
        {
            var ts = _settingsManager.Settings.ThreatProtection;
            if (ts.FeedbackState != expected)
                return false;

            if (firstShownOn.HasValue)
                ts.FirstFeedBackNotificationShownDate = firstShownOn.Value;
            ts.FeedbackState = next;
            _settingsManager.Save();
            return true;
        }
    }

    /// <summary>
    /// This overwrites the state unconditionally, unlike TryClaimPrompt, and saves right away.
    /// </summary>
    private void UpdateState(FeedbackState newState)
    {
        lock (_stateLock)
        {
            var ts = _settingsManager.Settings.ThreatProtection;
            ts.FeedbackState = newState;
            _settingsManager.Save();
        }
    }

    /// <summary>
    /// Repairs inconsistent persisted feedback timestamps.
    /// Some systems can end up with a FirstFeedBackNotificationShownDate in the future
    /// or preceding the recorded installation.
    /// </summary>
    private void RepairInvalidFirstShownDate()
    {
        DateTime? invalidDate = null;
        lock (_stateLock)
        {
            var ts = _settingsManager.Settings.ThreatProtection;
            if (ts.FirstFeedBackNotificationShownDate != null)
            {
                // A repair needs an install date to compare against. Example: install on day 10
                // with a first prompt dated day 8 is invalid, so the state goes back to None and
                // the first prompt is recomputed for day 15.
                var invalidRange = ts.InstallCompletedOn != null
                    && (ts.FirstFeedBackNotificationShownDate.Value > DateTime.UtcNow.AddMinutes(FutureTimestampToleranceMinutes)
                        || ts.FirstFeedBackNotificationShownDate.Value < ts.InstallCompletedOn.Value);

                if (invalidRange)
                {
                    invalidDate = ts.FirstFeedBackNotificationShownDate;
                    ts.FirstFeedBackNotificationShownDate = null;
                    ts.FeedbackState = FeedbackState.None;
                    _settingsManager.Save();
                }
            }
        }

        if (invalidDate != null)
        {
            _logger.LogWarning(
                "FirstFeedBackNotificationShownDate is invalid ({Date}). Resetting feedback state.",
                invalidDate.Value);
        }
    }

    /// <summary>
    /// One consistent snapshot is taken under _stateLock, so callers can compute without holding
    /// the lock while other threads change settings.
    /// </summary>
    private (DateTime? installCompletedOn, FeedbackState feedbackState, DateTime? firstShownOn, DateTime? sessionInstallCompletedOn) ReadState()
    {
        lock (_stateLock)
        {
            var ts = _settingsManager.Settings.ThreatProtection;
            return (ts.InstallCompletedOn, ts.FeedbackState, ts.FirstFeedBackNotificationShownDate, _sessionInstallCompletedOn);
        }
    }
}
