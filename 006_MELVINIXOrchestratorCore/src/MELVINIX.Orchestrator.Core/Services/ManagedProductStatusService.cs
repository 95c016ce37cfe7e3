/*
 * Keeps the latest installation status of each managed product in an in-memory cache and notifies
 * subscribers when it changes. The cache is fed from two directions. One is the progress and
 * completion events of the orchestrator client, subscribed in the constructor and unsubscribed in
 * Dispose; the other is direct calls to UpdateProductStatus. Every change mutates the cached entry
 * under one lock and then, still inside that lock, raises StatusChanged with a clone.
 * GetCurrentStatus reads the cache, while GetInstallationStatusAsync bypasses it and asks a
 * per-product installation checker obtained from the factory.
 */
using MELVINIX.Common.Enums;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Client;
using MELVINIX.Orchestrator.Core.Events;
using MELVINIX.Orchestrator.Core.Factories;
using MELVINIX.Orchestrator.Core.Installation;
using MELVINIX.Common.Installation;
using Microsoft.Extensions.Logging;

namespace MELVINIX.Orchestrator.Core.Services;

/// <summary>
/// Service that tracks and reports managed product installation status.
/// Provides real-time status updates based on orchestrator progress events.
/// </summary>
public class ManagedProductStatusService : IManagedProductStatusService, IDisposable
{
    private readonly OrchestratorClient _orchestratorClient;
    private readonly InstallationCheckerFactory _installationCheckerFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// Entries are created on the first update for a product and never removed; they are changed in
    /// place, so every access goes through _lock.
    /// </summary>
    private readonly Dictionary<ProductAccess, ProductStatusInfo> _statusCache;
    /// <summary>
    /// A Monitor lock, reentrant on the same thread, so a StatusChanged handler running inside it
    /// can call GetCurrentStatus; handlers on other threads that call in wait until the current
    /// handler returns.
    /// </summary>
    private readonly object _lock = new();

    /// <inheritdoc/>
    public event EventHandler<ProductStatusChangedEventArgs>? StatusChanged;

    public ManagedProductStatusService(
        OrchestratorClient orchestratorClient,
        InstallationCheckerFactory installationCheckerFactory,
        ILoggerProvider loggerProvider)
    {
        _orchestratorClient = orchestratorClient ?? throw new ArgumentNullException(nameof(orchestratorClient));
        _installationCheckerFactory = installationCheckerFactory ?? throw new ArgumentNullException(nameof(installationCheckerFactory));
        _logger = (loggerProvider ?? throw new ArgumentNullException(nameof(loggerProvider)))
            .CreateLogger("ManagedProductStatusService");
        // Created before SubscribeToEvents, so a handler that runs as soon as the subscription
        // exists finds the cache in place.
        _statusCache = new Dictionary<ProductAccess, ProductStatusInfo>();

        // Subscribe to orchestrator events
        SubscribeToEvents();
        
        _logger.LogInformation("ManagedProductStatusService initialized with event subscriptions");
    }

    /// <inheritdoc/>
    public ProductStatusInfo? GetCurrentStatus(ProductAccess productAccess)
    {
        lock (_lock)
        {
            // Callers get status.Clone() rather than the cached entry itself, which the event
            // handlers keep mutating.
            if (_statusCache.TryGetValue(productAccess, out var status))
            {
                // Return a clone of the cached status
                return status.Clone();
            }
            
            // Null until a progress, completion or manual update has been recorded for this
            // product.
            return null;
        }
    }

    /// <inheritdoc/>
    public async Task<InstallationStatus?> GetInstallationStatusAsync(
        ProductAccess productAccess,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Uses the checker's live result, not the cache, so the answer can differ from
            // GetCurrentStatus.
            var checker = _installationCheckerFactory.GetChecker(productAccess);
            if (checker == null)
            {
                _logger.LogWarning("No installation checker available for {ProductAccess}", productAccess);
                // Null means no checker exists for the product; a failed check instead returns a
                // not-installed status whose message begins with "Check failed:".
                return null;
            }

            _logger.LogDebug("Getting installation status for {ProductAccess}", productAccess);

            var status = await checker.GetInstallationStatusAsync(cancellationToken).ConfigureAwait(false);
            
            _logger.LogDebug("Installation status for {ProductAccess}: IsInstalled={IsInstalled}, Version={Version}, Path={Path}",
                productAccess,
                status.IsInstalled,
                status.Version ?? "N/A",
                status.InstallationPath ?? "N/A");

            return status;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting installation status for {ProductAccess}", productAccess);
            return InstallationStatus.CreateNotInstalled($"Check failed: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public void UpdateProductStatus(
        ProductAccess productAccess,
        InstallationStatusType status,
        InstallerExitCode exitCode = InstallerExitCode.Success,
        string? errorMessage = null,
        RequestAction? action = null,
        string? version = null)
    {
        // Guard against invalid ProductAccess values
        if (productAccess == ProductAccess.None)
        {
            // None is never cached, so GetCurrentStatus(None) stays null.
            _logger.LogWarning("Entitlement update skipped: ProductAccess is set to 'None'");
            return;
        }

        lock (_lock)
        {
            _logger.LogDebug(
                "Manually updating status for {ProductAccess}: Status={Status}, ExitCode={ExitCode}, Action={Action}, Version={Version}",
                productAccess,
                status,
                exitCode,
                action,
                version);

            var statusInfo = GetOrCreateStatus(productAccess);
            statusInfo.Status = status;
            // Success is stored as a null ExitCode; any other code is kept as is.
            statusInfo.ExitCode = exitCode == InstallerExitCode.Success ? null : exitCode;
            // Progress is forced to 100 or 0; for example, Status Installing gives 0 even if
            // earlier progress events reported a higher value.
            statusInfo.ProgressPercentage = status == InstallationStatusType.Installed ? 100 : 0;
            statusInfo.CurrentAction = action;
            // The version is overwritten even when null is passed.
            statusInfo.Version = version;
            statusInfo.LastUpdated = DateTime.UtcNow;

            // Infer CurrentPhase from status
            if (status == InstallationStatusType.Installed)
            {
                // Installed and PendingReboot both set the phase to Completed and Failed sets it
                // to Failed; any other status keeps the phase from the previous update.
                statusInfo.CurrentPhase = OperationPhase.Completed;
            }
            else if (status == InstallationStatusType.Failed)
            {
                statusInfo.CurrentPhase = OperationPhase.Failed;
            }
            else if (status == InstallationStatusType.PendingReboot)
            {
                statusInfo.CurrentPhase = OperationPhase.Completed;
            }
            
            // Update retry information if exit code is provided
            if (exitCode != InstallerExitCode.Success)
            {
                // The retry and reboot flags are recomputed only for a non-success code, so a
                // Success call keeps whatever flags the last failure set.
                statusInfo.IsRetryable = InstallerExitCodes.IsRetryable(exitCode);
                statusInfo.RequiresReboot = InstallerExitCodes.RequiresReboot(exitCode);
            }

            // Raise event
            RaiseStatusChanged(statusInfo);
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Only unsubscribes; the cache and the StatusChanged subscribers stay, so GetCurrentStatus
        // still returns the last recorded values.
        _logger.LogInformation("Disposing ManagedProductStatusService and unsubscribing from events");

        // Unsubscribe from events
        _orchestratorClient.ProgressUpdated -= OnOrchestratorProgress;
        _orchestratorClient.OperationCompleted -= OnOrchestratorCompleted;
    }

    #region Private Methods

    private void SubscribeToEvents()
    {
        _orchestratorClient.ProgressUpdated += OnOrchestratorProgress;
        _orchestratorClient.OperationCompleted += OnOrchestratorCompleted;
        
        _logger.LogDebug("Subscribed to orchestrator events");
    }

    private void OnOrchestratorProgress(object? sender, OrchestratorProgressEventArgs e)
    {
        // Events without a product, or with None, are dropped, so no cache entry is keyed by None.
        if (e == null || e.ProductAccess == ProductAccess.None)
        {
            _logger.LogWarning("Received invalid progress event");
            return;
        }

        lock (_lock)
        {
            _logger.LogDebug(
                "Processing progress event for {ProductAccess}: {Phase} at {Percentage}%",
                e.ProductAccess,
                e.Phase,
                e.ProgressPercentage ?? 0);

            var status = GetOrCreateStatus(e.ProductAccess);

            // Update status based on progress event
            status.Status = InstallationStatusType.Installing;
            // A missing percentage is stored as 0.
            status.ProgressPercentage = e?.ProgressPercentage ?? 0;
            // The CurrentAction kept here is what OnOrchestratorCompleted later reads to tell a
            // finished uninstall from an install.
            status.CurrentAction = e.Action;
            status.CurrentPhase = e.Phase;
            status.LastUpdated = DateTime.UtcNow;

            // Reset exit code and retry flags when the operation is queued
            if (e.Phase == OperationPhase.Starting)
            {
                // Starting overrides the Installing set above and clears the previous outcome; for
                // example, a retry after a failure with a reboot-requiring code begins with
                // ExitCode null and both flags false.
                status.Status = InstallationStatusType.Preparing;
                status.ExitCode = null;
                status.IsRetryable = false;
                status.RequiresReboot = false;
            }

            // Raise event
            RaiseStatusChanged(status);
        }
    }

    private void OnOrchestratorCompleted(object? sender, OrchestratorCompletionEventArgs e)
    {
        if (e == null || e.ProductAccess == ProductAccess.None)
        {
            _logger.LogWarning("Received invalid completion event");
            return;
        }

        lock (_lock)
        {
            _logger.LogDebug(
                "Processing completion event for {ProductAccess}: Success={Success}, ExitCode={ExitCode}",
                e.ProductAccess,
                e.Success,
                e.ExitCode);

            var status = GetOrCreateStatus(e.ProductAccess);

            // Update status based on completion event
            if (e.Success)
            {
                // the action comes from the operation's progress events: a finished uninstall leaves the product not installed
                status.Status = status.CurrentAction == RequestAction.Uninstall
                    ? InstallationStatusType.NotInstalled
                    : InstallationStatusType.Installed;
                status.ProgressPercentage = 100;
                status.CurrentPhase = OperationPhase.Completed;
            }
            else
            {
                status.Status = InstallationStatusType.Failed;
                // A failed completion resets progress to 0 whatever the last progress event
                // reported.
                status.ProgressPercentage = 0;
                status.CurrentPhase = OperationPhase.Failed;
            }

            // Unlike UpdateProductStatus, both flags are recomputed on every completion, so a
            // success code always clears them.
            status.ExitCode = e.ExitCode == InstallerExitCode.Success ? null : e.ExitCode;
            status.IsRetryable = e.ExitCode != InstallerExitCode.Success && InstallerExitCodes.IsRetryable(e.ExitCode);
            status.RequiresReboot = e.ExitCode != InstallerExitCode.Success && InstallerExitCodes.RequiresReboot(e.ExitCode);
            // The event's version replaces the cached one, null included.
            status.Version = e.Version;
            status.LastUpdated = DateTime.UtcNow;

            // Special handling for reboot-required scenarios
            if (status.RequiresReboot && e.Success)
            {
                // Example: Success true with an exit code for which RequiresReboot is true ends as
                // PendingReboot with progress 100 and phase Completed; a failed completion with
                // the same code stays Failed but keeps RequiresReboot true.
                status.Status = InstallationStatusType.PendingReboot;
            }

            // Raise event
            RaiseStatusChanged(status);
        }
    }

    /// <summary>
    /// Callers must hold _lock; a new entry has only ProductAccess set and is stored before it is
    /// returned, so later mutations land in the cache.
    /// </summary>
    private ProductStatusInfo GetOrCreateStatus(ProductAccess productAccess)
    {
        if (!_statusCache.TryGetValue(productAccess, out var status))
        {
            status = new ProductStatusInfo
            {
                ProductAccess = productAccess
            };
            _statusCache[productAccess] = status;
        }

        return status;
    }

    /// <summary>
    /// Called with _lock held, so handlers run inside it; they receive a clone, and any exception a
    /// handler throws is logged here rather than passed back to the event source or to
    /// UpdateProductStatus.
    /// </summary>
    private void RaiseStatusChanged(ProductStatusInfo status)
    {
        try
        {
            var clonedStatus = status.Clone();
            var eventArgs = new ProductStatusChangedEventArgs(clonedStatus);
            
            if (StatusChanged == null)
            {
                // With no subscribers the change is still kept in the cache; only the event and
                // the debug log are skipped.
                _logger.LogWarning("No subscribers for StatusChanged event for {ProductAccess}", status.ProductAccess);
                return;
            }

            StatusChanged?.Invoke(this, eventArgs);
            
            _logger.LogDebug(
                "Raised status changed event for {ProductAccess}: Status={Status}, Action={Action}, Phase={Phase}, Progress={Progress}%",
                status.ProductAccess,
                status.Status,
                status.CurrentAction?.ToString() ?? "None",
                status.CurrentPhase?.ToString() ?? "None",
                status.ProgressPercentage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error raising StatusChanged event for {ProductAccess}", status.ProductAccess);
        }
    }

    #endregion
}
