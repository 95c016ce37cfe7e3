/*
 * Keeps the threat-protection agent's license state pushed from a background loop and watches for
 * a lasting LicenseInvalid status. Start launches RunPeriodicUpdate, which waits for either its
 * period or a one-shot manual trigger and then calls SetLicenseAsync. It falls back to a short
 * retry wait when the call fails, times out or returns a token that is neither Valid nor Grace.
 * Agent status events start a grace timer; if the agent is still LicenseInvalid when it ends,
 * LicenseInvalidTimeoutReached fires and the loop pauses until TriggerUpdate or agent recovery
 * completes the trigger. Stop cancels the loop, then sends an inactive license and kills the agent
 * processes if that fails.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELVINIX.Assets;
using MELVINIX.Common.Helpers;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Model;
using Microsoft.Extensions.Logging;
using Tpservices;

namespace MELVINIX.ThreatProtection;

public class LicenseSyncService : IDisposable
{
    /// <summary>
    /// Seconds the agent may stay LicenseInvalid before the timeout event; a running definitions
    /// download, or an active TriggerUpdate while paused, restarts the full count.
    /// </summary>
    private const int LicenseInvalidGracePeriodSeconds = 300;
    /// <summary>
    /// Bounds one tick's token fetch and SetLicenseAsync together, since both share one callCts
    /// that is armed once per tick.
    /// </summary>
    private const int LicenseApplyTimeoutSeconds = 15;
    
    
    private readonly ILogger _logger;
    private readonly ThreatProtectionService _threatProtection;
    private readonly TimeSpan _retryPeriod = TimeSpan.FromSeconds(5);
    private readonly TimeSpan _defaultPeriod = TimeSpan.FromDays(1);
    private readonly object _initLock = new();
    /// <summary>
    /// Written under _initLock by agent status events but read without it when a grace timer ends,
    /// to decide whether the timeout still applies.
    /// </summary>
    private AgentServiceStatus _lastKnownAgentStatus = AgentServiceStatus.Unknown;
    private TimeSpan _currentPeriod;

    /// <summary>
    /// One-shot wake-up for the loop: completing it ends the current wait, and the loop replaces it
    /// after reading the value. Continuations run asynchronously, so callers that complete it
    /// inside _initLock never run the loop body inline on their own thread.
    /// </summary>
    private TaskCompletionSource<bool>? _manualTrigger;
    private CancellationTokenSource? _cts;
    private CancellationTokenSource? _ctsLicenseInvalid;
    private Task? _updateTask;
    private bool _isActive;
    private bool _disposed;
    /// <summary>
    /// Set true only when a grace timer expires with the agent still LicenseInvalid; while true the
    /// loop no longer wakes on its period, and a consumed manual trigger clears it.
    /// </summary>
    private bool _canSyncPeriodically;


    public event Action? LicenseInvalidTimeoutReached;

    /// <summary>
    ///     Optional delegate invoked at the top of each license-sync tick to obtain a
    ///     fresh web protection JWT. Returning null/empty is fine — the token is then
    ///     passed on as null for that cycle. Waiting for it is bounded by the same
    ///     callCts that bounds SetLicenseAsync, so a slow provider can never stall
    ///     the sync loop.
    /// </summary>
    public Func<Task<string?>>? WebProtectionJwtTokenProvider { get; set; }
    
    public LicenseSyncService(ILoggerProvider loggerProvider, ThreatProtectionService threatProtection)
    {
        if (loggerProvider == null) throw new ArgumentNullException(nameof(loggerProvider));

        _logger = loggerProvider.CreateLogger(nameof(LicenseSyncService));
        _threatProtection = threatProtection ?? throw new ArgumentNullException(nameof(threatProtection));
        _manualTrigger = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Validity = _defaultPeriod;
        // Subscribing here, before Start, lets grace-period tracking run even while no loop
        // exists.
        _threatProtection.AgentStatusChanged += OnAgentStatusChanged;
        _threatProtection.DefinitionStatusReceived += OnDefinitionStatusReceived;
    }

    /// <summary>
    /// Gets or sets the license validity duration; defaults to one day.
    /// </summary>
    public TimeSpan Validity { get; set; }
    
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// Starts periodic license update loop.
    /// </summary>
    public void Start(bool isActive, bool initialWait = true, TimeSpan? updatePeriod = null)
    {
        _logger.LogInformation("License sync service is initiated with data {isActive};{initalWait};{period}",
            isActive, initialWait, updatePeriod?.ToString(@"hh\:mm\:ss"));

        lock (_initLock)
        {
            // A finished earlier loop may be replaced; StopInternalAsync also clears _updateTask,
            // so a restart after Stop passes this check.
            if (_updateTask != null && !_updateTask.IsCompleted)
            {
                _logger.LogWarning("License sync service is already running.");
                return;
            }

            _isActive = isActive;
            _currentPeriod = updatePeriod ?? _defaultPeriod;
            _cts = new CancellationTokenSource();
            _updateTask = Task.Run(() => RunPeriodicUpdate(_cts.Token));
        }

        // Completing the trigger makes the first WhenAny return at once, so the first sync happens
        // now instead of after a full period. If TriggerUpdate completed it before Start, that
        // earlier value stays.
        if (!initialWait)
        {
            _manualTrigger?.TrySetResult(isActive);
        }

        _logger.LogInformation("License sync service started with a period of {PeriodSeconds} seconds.", _currentPeriod.TotalSeconds);
    }

    /// <summary>
    /// Stops the service asynchronously.
    /// </summary>
    public void Stop()
    {
        // Read before queuing the work: Dispose calls Stop while _disposed is still false, so the
        // stop proceeds, whereas a Stop after disposal carries true and StopInternalAsync returns
        // at once.
        var isDisposed = _disposed;
        // Fire-and-forget, so the caller never waits for the loop to end or for the deactivation
        // call, and failures only reach the log.
        Task.Run(async () =>
        {
            try
            {
                await StopInternalAsync(isDisposed);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in stop internal. {message}", ex.Message);
            }
        });
    }

    public void TriggerUpdate(bool isActive)
    {
        _logger.LogInformation("Manual trigger received. Active = {Active}", isActive);
        
        // While sync is paused, a retry with an active license also rearms the grace timer, so the
        // timeout event can fire again after another full grace period if the agent stays
        // LicenseInvalid.
        if (isActive && _canSyncPeriodically)
        {
            lock (_initLock)
            {
                _logger.LogInformation("Restarting LicenseInvalid grace-period timer for retry.");
                CancelLicenseInvalidTimer();
                _ctsLicenseInvalid = new CancellationTokenSource();
                _ = NotifyLicenseInvalidAsync(_ctsLicenseInvalid.Token);
            }
        }
        
        // If an earlier trigger is still unconsumed, TrySetResult leaves it unchanged and this
        // isActive value is dropped.
        _manualTrigger?.TrySetResult(isActive);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;

        if (disposing)
        {
            // Stop only queues the shutdown, so Dispose returns before the loop has ended.
            Stop();
        }

        _disposed = true;
    }

    private async Task StopInternalAsync(bool isDisposed)
    {
        Task? updateTask;
        CancellationTokenSource? cts;

        // Taking and clearing the handles under the lock means a concurrent second stop finds _cts
        // null and returns, and Start can launch a fresh loop straight away.
        lock (_initLock)
        {
            if (_cts == null || isDisposed)
            {
                return;
            }

            cts = _cts;
            updateTask = _updateTask;
            _cts = null;
            _updateTask = null;
        }

        cts?.Cancel();

        try
        {
            if (updateTask != null)
            {
                // Waiting here lets any in-flight SetLicenseAsync from the loop finish before the
                // inactive call below is sent.
                await updateTask;
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("License sync loop canceled.");
        }
        
        // Passes CancellationToken.None so the already-cancelled loop token cannot abort the
        // deactivation; _currentPeriod is sent as the validity here rather than Validity.
        var status = await _threatProtection.SetLicenseAsync(false, _currentPeriod, string.Empty, CancellationToken.None).ConfigureAwait(false);

        // A null result counts as a failure, and both agent processes are then killed by name.
        if (status?.IsSuccess != true)
        {
            await ProcessUtils.KillByNameAsync(Strings.ThreatProtectionServiceProcessName);
            await ProcessUtils.KillByNameAsync(Strings.ThreatProtectionAgentProcessName);
        }
        // Disposed only after the loop has finished using its token.
        cts?.Dispose();

        _logger.LogInformation("License sync service stopped.");
    }


    private async Task RunPeriodicUpdate(CancellationToken cancellationToken)
    {
        var delay = _currentPeriod;
        _logger.LogInformation("Periodic license update loop started...");

        // One CancellationTokenSource for the whole loop, reused across ticks via
        // TryReset(). Avoids creating/disposing a CTS on every iteration.
        var callCts = new CancellationTokenSource();

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The trigger is read fresh each round because the loop replaces it after each
                    // use; the null-forgiving operator relies on the constructor having created
                    // it.
                    var manualTask = _manualTrigger!.Task;
                    var delayTask = Task.Delay(delay, cancellationToken);

                    var completedTask = await Task.WhenAny(delayTask, manualTask);

                    // A manual trigger clears the pause and replaces the active flag; the spent
                    // source is swapped for a new one so the next round waits again.
                    if (completedTask == manualTask)
                    {
                        _canSyncPeriodically = false;
                        _isActive = manualTask.Result;
                        _manualTrigger = new TaskCompletionSource<bool>(TaskCreationOptions
                            .RunContinuationsAsynchronously);
                    }

                    // While paused, the next wait becomes infinite so only the trigger can wake
                    // the loop; this round's sync below still runs, and a failing call there sets
                    // the retry period instead.
                    if (_canSyncPeriodically)
                    {
                        delay = Timeout.InfiniteTimeSpan;
                        
                        _logger.LogInformation("Periodic license sync paused. Waiting for manual trigger...");
                    }
                    else if (delay != _currentPeriod)
                    {
                        // A retry or infinite wait returns to the normal period before the call;
                        // with a one-day period, a failure waits 5 s, and once that tick succeeds
                        // the next wait is one day again.
                        delay = _currentPeriod;
                    }
                }
                catch (TaskCanceledException)
                {
                    // Only the outer token can cancel the delay, so this means Stop was requested
                    // and the loop exits.
                    _logger.LogDebug("License sync delay task canceled.");
                    break;
                }

                try
                {
                    // Stop may arrive while a manual trigger wins the race, so this is checked
                    // again before calling out.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogInformation("Cancellation signal detected—shutting down periodic license-update loop.");
                        break;
                    }

                    // Bound each call with CancelAfter(timeout): it cancels just this
                    // iteration when the call hangs. The OperationCanceledException is
                    // filtered by the catch below, so the outer loop continues and
                    // reschedules with _retryPeriod.
                    if (!callCts.TryReset())
                    {
                        // TryReset fails once the previous CancelAfter has fired, so the cancelled
                        // source is replaced.
                        callCts.Dispose();
                        callCts = new CancellationTokenSource();
                    }
                    callCts.CancelAfter(TimeSpan.FromSeconds(LicenseApplyTimeoutSeconds));
                        
                    // Refresh the web protection JWT before applying license state.
                    var webProtectionJwtToken = WebProtectionJwtTokenProvider != null
                        ? await WebProtectionJwtTokenProvider.Invoke().WaitAsync(callCts.Token)
                        : null;

                    _logger.LogDebug($"WebProtectionJwtToken length = {webProtectionJwtToken?.Length}");

                    // Validity, not _currentPeriod, is sent as the license duration; the token is
                    // null when no provider is set or the provider returned null.
                    var status = await _threatProtection.SetLicenseAsync(_isActive, Validity, webProtectionJwtToken, callCts.Token);

                    if (status?.Data is null || !status.IsSuccess ||
                        status.Data?.TokenStatus is not ( LicenseState.Types.TokenValidationStatus.Valid or LicenseState.Types.TokenValidationStatus.Grace))
                    {
                        _logger.LogWarning(
                            "Failed to update license status.{error}-{ex}. IsSuccess={success};Token status = {tokenStatus} A retry will be attempted in {delay} seconds.",
                            status?.ErrorMessage, status?.Exception, status?.IsSuccess, status?.Data?.TokenStatus, _retryPeriod.TotalSeconds);

                        delay = _retryPeriod;
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Inner CancelAfter fired (callCts.Token cancelled, outer token still alive).
                    _logger.LogWarning(
                        "License-apply call timed out after {TimeoutSeconds}s. A retry will be attempted in {RetrySeconds}s.",
                        LicenseApplyTimeoutSeconds, _retryPeriod.TotalSeconds);

                    delay = _retryPeriod;
                }
                catch (Exception ex)
                {
                    // Any other exception is logged and retried after the short wait rather than
                    // ending the loop.
                    _logger.LogError(ex, "Error sending license status.");
                    delay = _retryPeriod;
                }
            }
        }
        finally
        {
            // Disposes whichever source is current, including one that replaced the original
            // inside the loop.
            callCts.Dispose();
        }

        _logger.LogInformation("Periodic license update loop ended.");
    }

    private void OnAgentStatusChanged(StatusInfo info)
    {
        // With no subscriber, the status is not recorded and no grace timer starts, so
        // _lastKnownAgentStatus keeps its last value.
        if (LicenseInvalidTimeoutReached == null)
        {
            _logger.LogDebug("No subscribers for LicenseInvalidTimeoutReached event");
            return;
        }

        lock (_initLock)
        {
            _lastKnownAgentStatus = info.Current;
            // Every status event, even a repeated LicenseInvalid, ends the pending timer, so the
            // count restarts from zero.
            CancelLicenseInvalidTimer();

            if (info.Current != AgentServiceStatus.LicenseInvalid && _canSyncPeriodically)
            {
                _logger.LogInformation("Agent recovered from LicenseInvalid while sync was paused. Waking sync loop.");
                // Recovery while paused wakes the loop with the current active flag so syncing
                // resumes.
                _manualTrigger?.TrySetResult(_isActive);
            }
            
            if (info.Current == AgentServiceStatus.LicenseInvalid)
            {
                _ctsLicenseInvalid = new CancellationTokenSource();
                _ = NotifyLicenseInvalidAsync(_ctsLicenseInvalid.Token);
            }
        }
    }
    
    private void OnDefinitionStatusReceived(DefinitionStatus status)
    {
        if (status?.Status != ThreatDefUpdateStatus.UpdateRunning) return;

        lock (_initLock)
        {
            // Only an existing source is restarted; a timer that has already fired leaves its
            // source set, so a later download also starts a new timer then.
            if (_ctsLicenseInvalid == null) return;

            _logger.LogInformation(
                "Definitions download in progress ({Progress}%). Restarting the {TimeoutSeconds}s LicenseInvalid grace period.",
                status.TotalProgress, LicenseInvalidGracePeriodSeconds);
            CancelLicenseInvalidTimer();
            _ctsLicenseInvalid = new CancellationTokenSource();
            _ = NotifyLicenseInvalidAsync(_ctsLicenseInvalid.Token);
        }
    }
    
    private void CancelLicenseInvalidTimer()
    {
        // All callers hold _initLock; clearing the field lets OnDefinitionStatusReceived see that
        // no timer is pending.
        if (_ctsLicenseInvalid == null) return;

        _ctsLicenseInvalid.Cancel();
        _ctsLicenseInvalid.Dispose();
        _ctsLicenseInvalid = null;
    }
    
    private async Task NotifyLicenseInvalidAsync(CancellationToken token)
    {
        _logger.LogInformation("Entered LicenseInvalid state. Starting {TimeoutSeconds}s grace period monitoring.", LicenseInvalidGracePeriodSeconds);

        try
        {
            await Task.Delay(TimeSpan.FromSeconds(LicenseInvalidGracePeriodSeconds), token);

            // Rechecked because TriggerUpdate and definition updates restart the timer without
            // looking at the agent status.
            if (_lastKnownAgentStatus != AgentServiceStatus.LicenseInvalid)
            {
                _logger.LogInformation("Grace period elapsed but agent is no longer LicenseInvalid ({Status}) - skipping timeout.",
                    _lastKnownAgentStatus);
                return;
            }

            _logger.LogInformation("LicenseInvalid state persisted for {TimeoutSeconds}s. Raising LicenseInvalidTimeoutReached event.", LicenseInvalidGracePeriodSeconds);
            // Subscribers run synchronously on this timer's thread before the pause flag is set.
            LicenseInvalidTimeoutReached?.Invoke();

            // The loop sees this only at its next wake-up, so the current wait still ends normally
            // and one more sync runs before the infinite wait begins.
            _canSyncPeriodically = true;
            _logger.LogInformation("Periodic license sync paused until user retry or agent recovery.");
        }
        catch (TaskCanceledException)
        {
            // Raised when CancelLicenseInvalidTimer cancels the pending delay.
            _logger.LogInformation("LicenseInvalid state changed before grace period expired. Monitoring cancelled.");
        }
    }
}
