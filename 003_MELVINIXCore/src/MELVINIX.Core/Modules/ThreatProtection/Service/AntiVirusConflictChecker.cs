using MELVINIX.Assets;
using MELVINIX.Common.Helpers;
using CyviNor.Dtos;
using CyviNor.Events;
using CyviNor.Services;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Services.Dialogs;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tpservices;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.Service;

/// <summary>
/// Warns the user when a third-party antivirus product is installed, before
/// protection is switched on.
/// </summary>
public class AntiVirusConflictChecker
{
    /// <summary>
    /// Name of the dialog output parameter read when the user picks Continue. Its value becomes
    /// SkipAvConflictConfirmation.
    /// </summary>
    private const string IsIgnoredOutParameter = "IsIgnored";

    /// <summary>
    /// Safety valve for the antivirus query: if Windows Security Center has
    /// not answered after this long, the conflict check is skipped rather
    /// than blocking the user's action.
    /// </summary>
    private const int AntivirusQueryTimeoutSeconds = 5;

    private readonly IDialogService _dialogService;
    private readonly AppSettingsManager _settingsManager;
    private readonly IEventAggregator _aggregator;
    private readonly ILogger _logger;
    /// <summary>
    /// Guards creating and replacing the shared query, so concurrent callers never start two
    /// queries at once.
    /// </summary>
    private readonly object _antivirusQueryLock = new();

    /// <summary>
    /// Null until the first GetInstalledAntivirusAsync call. A successful result, including an
    /// empty array, is kept for the lifetime of this instance.
    /// </summary>
    private Task<string[]>? _installedAntivirusQuery;

    public AntiVirusConflictChecker(IDialogService dialogService,
        AppSettingsManager settingsManager,
        IEventAggregator aggregator,
        ILoggerProvider loggerProvider)
    {
        Guard.Requires.NotNull(dialogService, nameof(dialogService));
        Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
        Guard.Requires.NotNull(aggregator, nameof(aggregator));
        Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));

        _dialogService = dialogService;
        _settingsManager = settingsManager;
        _aggregator = aggregator;
        _logger = loggerProvider.CreateLogger(nameof(AntiVirusConflictChecker));
    }

    /// <summary>
    /// Starts the Windows Security Center query in the background (callers
    /// share the same query; it is restarted only if it faulted or was
    /// cancelled) and returns it.
    ///
    /// The query is a multi-second WMI call on some machines; starting it
    /// early means it has usually finished before the user touches a toggle.
    /// Returns <see cref="DiagnosticsHelper.GetInstalledAntivirus()"/>.
    /// </summary>
    public Task<string[]> GetInstalledAntivirusAsync()
    {
        lock (_antivirusQueryLock)
        {
            // Only a faulted or cancelled query is restarted. A still-running query is returned as
            // is, even one that a timed-out ConfirmAsync gave up on.
            if (_installedAntivirusQuery is null
                || _installedAntivirusQuery.IsFaulted
                || _installedAntivirusQuery.IsCanceled)
            {
                _installedAntivirusQuery = Task.Run(() =>
                {
                    var avNames = DiagnosticsHelper.GetInstalledAntivirus();
                    _logger.LogInformation("Installed third-party antivirus products: {AntivirusNames}",
                        avNames.Length == 0 ? "none" : string.Join(", ", avNames));
                    return avNames;
                });
            }
            return _installedAntivirusQuery;
        }
    }

    /// <summary>
    /// The result of the query if it has already completed, otherwise null.
    /// Lets callers show the result without ever waiting on it.
    /// </summary>
    public string[]? GetInstalledAntivirusIfKnown()
    {
        // This is read outside the lock, so Volatile.Read ensures a task assigned on another
        // thread is seen.
        var query = Volatile.Read(ref _installedAntivirusQuery);
        // Result on a RanToCompletion task returns immediately and neither blocks nor throws.
        return query is { Status: TaskStatus.RanToCompletion } ? query.Result : null;
    }

    /// <summary>
    /// Confirms the user still wants to enable protection while a
    /// third-party antivirus product is installed.
    ///
    /// Returns true when the user chose "Continue anyway", disabled the
    /// confirmation, no antivirus product was found, or the check itself
    /// could not be performed - the confirmation must never block enabling
    /// on its own failure. Returns false when the user cancelled.
    /// </summary>
    public async Task<bool> ConfirmAsync()
    {
        try
        {
            if (_settingsManager.Settings.ThreatProtection.SkipAvConflictConfirmation)
            {
                return true;
            }

            var query = GetInstalledAntivirusAsync();
            // Captured once so the finally block hides the overlay only if this call showed it.
            var showBusyOverlay = !query.IsCompleted;
            if (showBusyOverlay)
            {
                // The query may still be running: show the busy overlay
                // instead of hanging the toggle with no feedback.
                _aggregator.GetEvent<AntivirusCheckBusyEvent>().Publish(true);
            }

            string[] avNames;
            try
            {
                // Bounded wait, so the user is not stuck if the query never
                // returns.
                var winner = await Task.WhenAny(query, Task.Delay(TimeSpan.FromSeconds(AntivirusQueryTimeoutSeconds)));
                // On timeout the query keeps running and stays cached. A later call reuses it
                // instead of starting another.
                if (winner != query)
                {
                    _logger.LogWarning(
                        "The antivirus query did not complete within {TimeoutSeconds}s; continuing without the conflict warning.",
                        AntivirusQueryTimeoutSeconds);
                    // Don't let the abandoned task go unobserved.
                    ObserveAbandonedQuery(query);
                    return true;
                }

                // Rethrows the query's exception, which the catch below turns into "continue".
                avNames = await query;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Failed to query antivirus products from Windows Security Center");
                return true;
            }
            finally
            {
                // Also runs on the timeout return, so a shown overlay is always hidden again.
                if (showBusyOverlay)
                {
                    _aggregator.GetEvent<AntivirusCheckBusyEvent>().Publish(false);
                }
            }

            // Nothing found means there is no conflict, so no dialog is shown.
            if (avNames.Length == 0)
            {
                return true;
            }

            // TaskCreationOptions.RunContinuationsAsynchronously so the
            // awaiting code cannot resume inline inside the dialog callback.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _dialogService.ShowLearnMoreConfirmationDialog(
                Strings.AreYouSure,
                Strings.AvConflictMessage,
                Strings.AvConflictScanOrProtectionLearnMoreUrl,
                Strings.ContinueAnyway,
                true,
                (result) =>
                {
                    var continueAnyway = false;
                    try
                    {
                        // A null result or any button other than OK counts as cancel.
                        continueAnyway = result is not null && result.Result == ButtonResult.OK;
                        if (continueAnyway)
                        {
                            var isIgnored = result!.Parameters.GetValue<bool>(IsIgnoredOutParameter);
                            // Written only on Continue; cancelling leaves the setting unchanged.
                            // An unticked box writes false.
                            _settingsManager.Settings.ThreatProtection.SkipAvConflictConfirmation = isIgnored;
                            _settingsManager.Save(false);
                        }
                    }
                    catch (Exception exception)
                    {
                        _logger.LogError(exception, "Failed to record the antivirus conflict confirmation; continuing anyway.");
                        // A failure while recording the choice still counts as Continue, so the
                        // check never blocks enabling.
                        continueAnyway = true;
                    }

                    completion.TrySetResult(continueAnyway);
                });

            // Completes only when the dialog invokes its callback.
            return await completion.Task;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The antivirus conflict confirmation could not be shown; continuing without it.");
            return true;
        }
    }

    private void ObserveAbandonedQuery(Task<string[]> query)
    {
        // A late successful result needs no handling. Reading task.Exception marks a late failure
        // as observed so it is not reported as unobserved.
        query.ContinueWith(
            task => _logger.LogWarning(task.Exception, "The abandoned antivirus query failed after it was given up on."),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }
}
