/*
 * Serialises product management work for the orchestrator: a background entitlement pass, and
 * install, update and uninstall requests that are handed to the operation executor one at a time.
 * The entitlement pass and the operations are guarded by two separate semaphores, so an operation
 * can run while an entitlement pass is still in progress. Each operation first checks the
 * operation semaphore without waiting and rejects the call if it is taken. It then records which
 * operation and product hold the semaphore, so rejected callers can log what is blocking them.
 * Dispose cancels the entitlement pass, waits up to five seconds for it and disposes the
 * semaphores and token source.
 */
using MELVINIX.Common.Enums;
using MELVINIX.Orchestrator.Core.Client;
using MELVINIX.Telemetry.Interfaces;
using Microsoft.Extensions.Logging;

namespace MELVINIX.Orchestrator.Core.Services;

public class ManagedProductService : IManagedProductService, IDisposable
{
    /// <summary>
    /// Runs the per-product entitlement processing started by StartUserEntitlementManagementAsync.
    /// </summary>
    private readonly ProductStatusHandler _statusHandler;
    /// <summary>
    /// Performs the actual install, update and uninstall; this class only adds locking, tracking
    /// and logging around those calls.
    /// </summary>
    private readonly ProductOperationExecutor _operationExecutor;
    private readonly ILogger _logger;
    private readonly ITelemetryService _telemetryService;
    
    /// <summary>
    /// Held from the start of an entitlement pass until its background task finishes, so a second
    /// call during that time is skipped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _initializationLock = new(1, 1);
    /// <summary>
    /// Allows one install, update or uninstall at a time across all products, not one per product.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    /// <summary>
    /// Guards the _activeOperation/_activeProduct pair so a reader never sees the name of one
    /// operation paired with the product of another.
    /// </summary>
    private readonly object _activeOperationSync = new();
    
    /// <summary>
    /// Assigned by each call that gets the initialization lock; Dispose waits on it.
    /// </summary>
    private Task? _backgroundInitializationTask;
    /// <summary>
    /// Its token reaches only entitlement processing; install, update and uninstall use the
    /// caller's token instead.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Null when no operation is recorded; set after the operation lock is taken and cleared before
    /// it is released.
    /// </summary>
    private string? _activeOperation;
    private ProductAccess _activeProduct;
    private bool _disposed;

    /// <summary>
    /// Initialises a new instance of the ManagedProductService
    /// </summary>
    public ManagedProductService(
        ProductStatusHandler statusHandler,
        ProductOperationExecutor operationExecutor,
        ILoggerProvider loggerProvider,
        ITelemetryService telemetryService)
    {
        _statusHandler = statusHandler ?? throw new ArgumentNullException(nameof(statusHandler));
        _operationExecutor = operationExecutor ?? throw new ArgumentNullException(nameof(operationExecutor));
        _logger = (loggerProvider ?? throw new ArgumentNullException(nameof(loggerProvider)))
            .CreateLogger("ManagedProductService");
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
    }

    /// <summary>
    /// Returns as soon as the work is scheduled, so the caller cannot await completion and the
    /// results are only logged.
    /// </summary>
    public void StartUserEntitlementManagementAsync(
        IReadOnlyDictionary<ProductAccess, Common.Models.IProductContext>? productContexts = null)
    {
        // If initialization is already in progress, return early to prevent duplicate execution
        if (!_initializationLock.Wait(0)) // Non-blocking check
        {
            _logger.LogWarning("Product management initialization already in progress, skipping duplicate request");
            return;
        }

        _logger.LogInformation("Starting product management for entitled products");

        // Create tasks for each product that needs management
        var productManagementTasks = new List<Task<bool>>();
        // Only WebProtection is processed; the call is made here on the calling thread, and
        // Task.Run below only awaits the resulting task.
        productManagementTasks.Add(
            _statusHandler.ProcessProductEntitlementAsync(ProductAccess.WebProtection, productContexts, _cancellationTokenSource.Token)
        );

        _logger.LogInformation(
            "Initiating background product management for {Count} entitled products",
            productManagementTasks.Count
        );

        // Start background product management without blocking service startup
        _backgroundInitializationTask = Task.Run(async () =>
        {
            // The finally releases the initialization lock whether the tasks return true, return
            // false or throw, so a later call can start a new pass.
            try
            {
                // Awaiting WhenAll rethrows if any task faults, which lands in the catch and skips
                // the success and failure counts.
                var results = await Task.WhenAll(productManagementTasks).ConfigureAwait(false);
                // For results [true, false], successCount is 1 and failureCount is 1, so the
                // warning branch logs both counts.
                var successCount = results.Count(r => r);
                var failureCount = results.Length - successCount;

                if (failureCount == 0)
                {
                    if (successCount == 1)
                        _logger.LogInformation("Product management operation completed successfully");
                    else
                        _logger.LogInformation(
                            "All {Count} product management operations completed successfully", successCount
                        );
                }
                else
                {
                    _logger.LogWarning(
                        "Product management operations completed: {SuccessCount} succeeded, {FailureCount} failed",
                        successCount,
                        failureCount
                    );
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to complete product management tasks");
            }
            finally
            {
                // Release the initialization lock once all managed products have been initialized
                _initializationLock.Release();
                _logger.LogInformation("Released initialisation lock");
            }
        });
    }

    public async Task<bool> InstallProductAsync(ProductAccess productAccess, CancellationToken cancellationToken = default)
    {
        // Only inspects the semaphore count and does not take it, so the call fails at once
        // instead of queuing behind a running operation.
        if (!TryAcquireOperationLock(productAccess, "Install"))
        {
            return false;
        }

        // Taken outside the try so that a cancelled wait throws without reaching the finally,
        // which would otherwise release a lock this call never acquired.
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Recorded only after the lock is held; until then a rejected caller reads a null
            // operation and logs "Another".
            SetActiveOperation(productAccess, "Install");

            _logger.LogInformation("Initiating installation for managed product");
            // Exceptions from the executor, cancellation included, are logged and turned into
            // false, so callers never see them.
            return await _operationExecutor.InstallProductAsync(productAccess, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error installing managed product");
            return false;
        }
        finally
        {
            // Clearing before releasing means the next operation's record, which it sets after
            // taking the lock, cannot be wiped by this cleanup.
            ClearActiveOperation();
            _operationLock.Release();
            _logger.LogInformation("Released operation lock");
        }
    }

    public async Task<bool> UpdateProductAsync(
        ProductAccess productAccess,
        string updateUrl,
        CancellationToken cancellationToken = default)
    {
        // Checked before the lock test, so an empty or whitespace URL fails without touching the
        // lock or the tracked operation.
        if (string.IsNullOrWhiteSpace(updateUrl))
        {
            _logger.LogError("Update URL is required for updating product");
            return false;
        }

        if (!TryAcquireOperationLock(productAccess, "Update"))
        {
            return false;
        }

        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SetActiveOperation(productAccess, "Update");

            _logger.LogInformation("Initiating update for managed product from {Url}", updateUrl);
            return await _operationExecutor.UpdateProductAsync(productAccess, updateUrl, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating managed product");
            return false;
        }
        finally
        {
            ClearActiveOperation();
            _operationLock.Release();
            _logger.LogInformation("Released operation lock");
        }
    }

    public async Task<bool> UninstallProductAsync(ProductAccess productAccess, CancellationToken cancellationToken = default)
    {
        // Same check, wait, record, clear and release sequence as InstallProductAsync.
        if (!TryAcquireOperationLock(productAccess, "Uninstall"))
        {
            return false;
        }

        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SetActiveOperation(productAccess, "Uninstall");

            _logger.LogInformation("Initiating uninstall for managed product");
            return await _operationExecutor.UninstallProductAsync(productAccess, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uninstalling managed product");
            return false;
        }
        finally
        {
            ClearActiveOperation();
            _operationLock.Release();
            _logger.LogInformation("Released operation lock");
        }
    }

    /// <summary>
    /// Disposes only the token source and the two semaphores this instance created; the handler,
    /// executor and telemetry service are not disposed here.
    /// </summary>
    public void Dispose()
    {
        // A second call returns at once; the flag is set only at the end, after every step below
        // has been attempted.
        if (_disposed)
            return;

        _logger.LogInformation("Disposing ManagedProductService");

        // Cancel any background operations
        try
        {
            _cancellationTokenSource?.Cancel();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error cancelling background operations during dispose");
        }

        // Wait for background task to complete (with timeout)
        try
        {
            // Waiting before the semaphores are disposed gives the background task up to 5000 ms
            // to release the initialization lock first; on timeout disposal continues anyway.
            if (_backgroundInitializationTask != null && !_backgroundInitializationTask.IsCompleted)
            {
                if (!_backgroundInitializationTask.Wait(5000)) // 5 second timeout
                {
                    _logger.LogWarning("Background initialization task did not complete within timeout during dispose");
                }
            }
        }
        catch (AggregateException ex)
        {
            // Wait reports a faulted task as an AggregateException, which is logged here rather
            // than thrown from Dispose.
            _logger.LogWarning(ex, "Background initialization task faulted during dispose");
        }

        // Dispose resources
        try
        {
            _cancellationTokenSource?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing cancellation token source");
        }

        try
        {
            _initializationLock?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing initialization lock");
        }

        try
        {
            _operationLock?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing operation lock");
        }

        _disposed = true;
        _logger.LogInformation("ManagedProductService disposed successfully");
    }

    private bool TryAcquireOperationLock(ProductAccess productAccess, string operationType)
    {
        // CurrentCount is 0 while another install, update or uninstall holds the semaphore; this
        // only reads the count and never decrements it.
        if (_operationLock.CurrentCount == 0)
        {
            string? activeOperation;
            ProductAccess activeProduct;

            // Both fields are copied under the lock and then logged outside it.
            lock (_activeOperationSync)
            {
                activeOperation = _activeOperation;
                activeProduct = _activeProduct;
            }

            _logger.LogWarning(
                "{OperationType} operation rejected for {ProductAccess}: {ActiveOperation} operation on {ActiveProduct} is already in progress",
                operationType,
                productAccess,
                activeOperation ?? "Another",
                activeProduct);

            return false;
        }

        return true;
    }

    private void SetActiveOperation(ProductAccess productAccess, string operationType)
    {
        lock (_activeOperationSync)
        {
            _activeOperation = operationType;
            _activeProduct = productAccess;
        }
    }

    private void ClearActiveOperation()
    {
        lock (_activeOperationSync)
        {
            _activeOperation = null;
            // The default ProductAccess is what a rejected caller logs as the active product while
            // no operation is recorded.
            _activeProduct = default;
        }
    }
}
