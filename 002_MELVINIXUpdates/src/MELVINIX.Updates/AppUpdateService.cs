using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Common.Infrastructure;
using MELVINIX.Common.Models;
using MELVINIX.Updates.Enums;
using MELVINIX.Updates.Interfaces;
using MELVINIX.Updates.Model;
using MELVINIX.Updates.Models;
using MELVINIX.Updates.Providers;
using MELVINIX.Updates.Providers.Sparkle;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace MELVINIX.Updates;

/// <summary>
/// Provides functionality to check for, download, and manage application updates.
/// Supports multiple update providers, release channels, and custom state handling logic.
/// </summary>
public class AppUpdateService : StateOrchestrator, IDisposable
{
    #region Events
    /// <summary>
    /// Occurs when the update process transitions from one state to another.
    /// </summary>
    public event Action<AppUpdateState, AppUpdateState>? StateChanged;
    #endregion

    #region Private Fields
    private readonly SemaphoreSlim _checkSemaphore = new SemaphoreSlim(3);
    private readonly SemaphoreSlim _downloadSemaphore = new SemaphoreSlim(1);

    private readonly ConcurrentDictionary<string, AppMonitorInfo> _monitoredApps = new ConcurrentDictionary<string, AppMonitorInfo>();
    private readonly ConcurrentBag<AppUpdateStatus> _monitoredAppStatus = new ConcurrentBag<AppUpdateStatus>();
    private StateMachineAsync<AppUpdateState>? _stateMachine;
    private readonly ILogger _logger;
    // State machine backing
    private CancellationTokenSource? _currentCycleCheckCts;
    private CancellationTokenSource? _periodicCheckCts;
    private Task? _periodicCheckTask;
    private TaskCompletionSource<(CancellationTokenSource CheckCts, bool CheckQuietly)>? _manualTriggerSignal;
    private readonly object _manualTriggerLock = new object();

    #endregion

    #region Public Properties
    /// <summary>
    /// Gets or sets the update channel used for checking updates (e.g., Stable, Beta).
    /// </summary>
    public UpdateChannel UpdateChannel { get; set; }

    /// <summary>
    /// Gets or sets the interval between automatic periodic update checks.
    /// </summary>
    public TimeSpan PeriodicCheckInterval
    {
        get => _periodicCheckInterval;
        set
        {
            if (value <= TimeSpan.Zero)
                throw new ArgumentException("Interval must be positive.", nameof(value));

            _periodicCheckInterval = value;
        }
    }
    
    /// <summary>
    /// Gets a value indicating whether the service is in a state that allows checking for updates.
    /// </summary>
    public bool CanCheckUpdate => _stateMachine!.Current == AppUpdateState.NotStarted;
    #endregion

    #region Public Constructor
    private TimeSpan _periodicCheckInterval = TimeSpan.FromHours(4);

    /// <summary>
    /// Initializes a new instance of the <see cref="AppUpdateService"/> class.
    /// </summary>
    /// <param name="loggerProvider">The logger provider used for diagnostics.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="loggerProvider"/> is <c>null</c>.</exception>
    public AppUpdateService(ILoggerProvider loggerProvider)
    {
        ArgumentNullException.ThrowIfNull(loggerProvider, nameof(loggerProvider));
        _logger = loggerProvider.CreateLogger("App.Update::AppUpdateService");
        ConstructStateMachine();
        _stateMachine.StateChanged += (prevState, currentState) =>
        {
            StateChanged?.Invoke(prevState, currentState);
        };
    }
    #endregion

    #region Public APIs

    // ---------- initial setup ----------
    /// <summary>
    /// Adds an application to the monitoring list.
    /// </summary>
    /// <param name="monitorInfo">The application monitoring configuration.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="monitorInfo"/> is <c>null</c> or its provider is missing.</exception>
    /// <exception cref="ArgumentException">Thrown if the app is already being monitored.</exception>
    public void Add(AppMonitorInfo monitorInfo)
    {
        ArgumentNullException.ThrowIfNull(monitorInfo, nameof(monitorInfo));
        ArgumentException.ThrowIfNullOrWhiteSpace(monitorInfo.Name, nameof(monitorInfo.Name));
        ArgumentNullException.ThrowIfNull(monitorInfo.Provider, nameof(monitorInfo.Provider));

        // Check is exists
        if (_monitoredApps.ContainsKey(monitorInfo.Name))
        {
            throw new ArgumentException($"App already added.{monitorInfo.Name}", nameof(monitorInfo));
        }

        if (!_monitoredApps.TryAdd(monitorInfo.Name, monitorInfo))
        {
            _logger.LogWarning("Unable to add the app {Name} to monitor list", monitorInfo.Name);
        }

        _monitoredAppStatus.Add(new AppUpdateStatus(monitorInfo.Name)
                                {
                                    DisplayName = monitorInfo.DisplayName,
                                    InstalledVersion = monitorInfo.InstalledVersion,
                                    IsEnabled = monitorInfo.IsEnabled
                                });

        var handler = monitorInfo.Handler;
        if (handler is not null)
        {
            // Register state handler
            RegisterStateHandler(handler, handler.HandlerPriority);
        }
    }

    /// <summary>
    /// Retrieves the monitored app status list.
    /// </summary>
    /// <returns>Array of monitored apps.</returns>
    public AppUpdateStatus[] GetMonitoredAppStatus() => _monitoredAppStatus.ToArray();

    /// <summary>
    /// Updates the installed version in the internal monitoring state.
    /// </summary>
    /// <param name="appName">The application name.</param>
    /// <param name="version">The detected installed version.</param>
    public void SetInstalledVersion(string appName, Version version)
    {
        _logger.LogInformation("Setting installation version. App = {app}; Version = {version}", appName, version);
        var found = false;
        // Checks for app monitor or product name
        if (_monitoredApps.TryGetValue(appName, out var monitor))
        {
            found = true;
            monitor.InstalledVersion = version;
            var products = monitor.ProductConfig.Where(config => config.Name.Equals(appName, StringComparison.OrdinalIgnoreCase));
            foreach (var product in products)
            {
                product.InstalledVersion = version;
            }
        }
        else
        {
            // Find product if monitor not found by app name
            var productsConfigs = _monitoredApps.Values
                                                .SelectMany(m => m.ProductConfig)
                                                .Where(config => config.Name.Equals(appName, StringComparison.OrdinalIgnoreCase))
                                                .ToList();

            if (productsConfigs.Count == 0)
            {
                _logger.LogWarning("Unable to find the app {app} to set version", appName);
            }
            else
            {
                foreach (var product in productsConfigs)
                {
                    product.InstalledVersion = version;
                }
            }
        }

        if (found)
        {
            _logger.LogInformation("Setting installation version. App status name = {app}; Version = {version}", appName, version);
            var appStatus = _monitoredAppStatus.FirstOrDefault(x => x.Name.Equals(appName, StringComparison.OrdinalIgnoreCase));
            if (appStatus is not null)
            {
                appStatus.InstalledVersion = version;
            }
            else
            {
                _logger.LogWarning("Unable to find the app status {app} to set version", appName);
            }
        }
    }

    /// <summary>
    /// Gets the installed version for the specified application from the internal monitoring state.
    /// </summary>
    /// <param name="appName">The application or product name.</param>
    /// <returns>
    /// The installed <see cref="Version"/> if available; otherwise, <c>null</c>.
    /// </returns>
    public Version? GetInstalledVersion(string appName)
    {
        if (string.IsNullOrEmpty(appName))
        {
            return null;
        }

        // Checks for app monitor or product name
        if (_monitoredApps.TryGetValue(appName, out var monitor))
        {
            return monitor.InstalledVersion;
        }

        // Find product if monitor not found by app name
        var productsConfigs = _monitoredApps.Values
                                            .SelectMany(m => m.ProductConfig)
                                            .ToList();

        var product = productsConfigs.FirstOrDefault(config => config.Name.Equals(appName, StringComparison.OrdinalIgnoreCase));
        return product?.InstalledVersion;
    }

    /// <summary>
    /// Updates the application status for a monitored application.
    /// </summary>
    /// <param name="appName">The name of the application to update.</param>
    /// <param name="product">The current active phase of the product.</param>
    /// <param name="isEnabled">The current enabled state of the product.</param>
    /// <param name="hasError">Indicates whether the product has error.</param>
    /// <param name="inProgress">Whether an update is currently in progress for this app.</param>
    /// <param name="updateAvailable">Whether an update is available for this app.</param>
    public void SetAppStatus(string appName, 
                             string? product = null, 
                             bool? isEnabled = null,
                             bool? hasError = null,
                             bool? inProgress = null,
                             bool? updateAvailable = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appName);

        var appStatus = _monitoredAppStatus.FirstOrDefault(x => x.Name.Equals(appName, StringComparison.OrdinalIgnoreCase));
        if (appStatus is null)
            throw new ArgumentException($"No item found with name {appName}", nameof(appName));

        if (!string.IsNullOrEmpty(product))
            appStatus.CurrentProduct = product;

        if (isEnabled.HasValue)
            appStatus.IsEnabled = isEnabled.Value;

        if (hasError.HasValue)
            appStatus.HasError = hasError.Value;

        if (inProgress.HasValue)
            appStatus.UpdateInProgress = inProgress.Value;

        if (updateAvailable.HasValue)
            appStatus.IsUpdateAvailable = updateAvailable.Value;
    }

    /// <summary>
    /// Updates the current product of a monitored application.
    /// </summary>
    /// <param name="appName">The name of the application to update.</param>
    /// <param name="product">The current active phase of the product.</param>
    public void SetAppStatus(string appName, string? product)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appName);

        var appStatus = _monitoredAppStatus.FirstOrDefault(x => x.Name.Equals(appName, StringComparison.OrdinalIgnoreCase));
        if (appStatus is null)
            throw new ArgumentException($"No item found with name {appName}", nameof(appName));

        appStatus.CurrentProduct = product;
    }
    #endregion

    #region Update APIs

    /// <summary>
    /// Handles state actions, and updates the machine state.
    /// </summary>
    /// <param name="result">The result of an action which causes the state transition.</param>
    /// <returns></returns>
    public async Task HandleLazyStateActionAsync(StateActionResult result)
    {
        if (result is null)
        {
            _logger.LogWarning("HandleLazyStateActionAsync called with null result");
            return;
        }

        if (result.IsHandled)
        {
            // Move to next state
            if (result.NextState == AppUpdateState.NotStarted)
            {
                await _stateMachine!.ResetAsync();
            }
            else
            {
                await _stateMachine!.MoveAsync(result.NextState, result.Result);
            }
        }
    }

    /// <summary>
    /// Core execution of update check cycle.
    /// </summary>
    /// <param name="cancellationTokenSource">The token source that cancels this check cycle.</param>
    /// <param name="checkQuitely">Whether to suppress automatic actions (e.g., prompt to install).</param>
    private async Task CheckUpdatesForAllAppsAsyncInternal(CancellationTokenSource cancellationTokenSource, bool checkQuitely = true)
    {
        _currentCycleCheckCts = cancellationTokenSource;
        var token = cancellationTokenSource.Token;
        // Move to check state
        if (!CanCheckUpdate)
        {
            _logger.LogInformation("Skipping update check.Current state {State}", _stateMachine!.Current);
            return;
        }

        _logger.LogInformation("Checking for update on {channel} channel", UpdateChannel);

        await _stateMachine!.MoveAsync(AppUpdateState.CheckStarted, checkQuitely);

        if (cancellationTokenSource.IsCancellationRequested)
        {
            _logger.LogInformation("Update check was cancelled during state transition. Aborting.");
            return;
        }


        var checkTasks = _monitoredApps.Values
                                       .Where(app => app.IsEnabled)
                                       .Select(m => CheckUpdateAsync(m, token, checkQuitely))
                                       .ToArray();
        var updates = await Task.WhenAll(checkTasks);

        var validUpdates = updates?.Where(update => update.HasUpdate)
                                  .ToArray(); // Collect updates

        // A failed check ends the cycle: go back so that a later check can start
        if (_stateMachine.Current == AppUpdateState.CheckError)
        {
            await _stateMachine.MoveAsync(AppUpdateState.NotStarted);
            return;
        }

        // Move to check finished state for pupolate available update info
        await _stateMachine.MoveAsync(AppUpdateState.CheckFinished, validUpdates);
    }

    /// <summary>
    /// Downloads the update binary for the specified update item and verifies it with signature and hash.
    /// </summary>
    /// <param name="appUpdateInfo">The update metadata used to locate and validate the update asset.</param>
    /// <param name="progressReporter">A progress reporter that receives <see cref="DownloadProgressEventArgs"/> updates and supports cancellation.</param>
    /// <returns>
    /// A <see cref="DownloadResult"/> containing the outcome of the download operation,
    /// including the path to the downloaded and validated installer if successful.
    /// </returns>
    private async Task<DownloadResult> DownloadUpdateAsync(IUpdateInfo appUpdateInfo, ProgressReporter<DownloadProgressEventArgs> progressReporter)
    {
        if (appUpdateInfo is null || !_monitoredApps.TryGetValue(appUpdateInfo.AppName, out var monitor))
        {
            return DownloadResult.Failed(appUpdateInfo, new ArgumentException("The update is not for a monitored app.", nameof(appUpdateInfo)));
        }

        await _downloadSemaphore.WaitAsync(progressReporter.CancellationToken);
        try
        {
            var downloadResult = await monitor.Provider.DownloadUpdateAsync(appUpdateInfo, progressReporter, progressReporter.CancellationToken);
            if (downloadResult is not null)
            {
                downloadResult.Source = monitor;
                downloadResult.Update.DownloadAttempt++;
            }

            return downloadResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Download failed for {Name}", monitor.Name);
            progressReporter.Report(DownloadProgressEventArgs.Failed(ex, appUpdateInfo));
            return DownloadResult.Failed(appUpdateInfo, ex);
        }
        finally
        {
            _downloadSemaphore.Release();
        }
    }

    /// <summary>
    /// Performs an asynchronous update check for the specified application. Results are handled based
    /// on the update channel (e.g., beta, developer, or stable). Thread-safe and cancellable.
    /// </summary>
    /// <param name="monitor"></param>
    /// <returns></returns>
    private async Task<AppUpdateContext> CheckUpdateAsync(AppMonitorInfo monitor, CancellationToken cancellationToken, bool checkQuitely)
    {
        AppUpdateContext result = new AppUpdateContext
        {
            Source = monitor
        };

        await _checkSemaphore.WaitAsync(cancellationToken);
        try
        {
            var url = monitor.UpdateChannelUrls[UpdateChannel];
            var availableUpdates = await monitor.Provider.CheckForUpdateAsync(url, monitor.InstalledVersion, cancellationToken);
            if (availableUpdates is not null)
            {
                result.AvailableUpdates = availableUpdates;
                if (availableUpdates.Length > 0)
                {
                    var latestUpdate = availableUpdates?.OrderByDescending(u => u.Version)?.FirstOrDefault();
                    if (latestUpdate is not null)
                    {
                        latestUpdate.DisplayName = monitor.DisplayName;
                    }
                    result.LatestUpdate = latestUpdate;
                    UpdateInstalledVersion(monitor, availableUpdates);
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Update check failed for {Name}", monitor.Name);
            await _stateMachine!.MoveAsync(AppUpdateState.CheckError);
        }
        finally
        {
            _checkSemaphore.Release();
        }
        return result; // No updates by default
    }

    /// <summary>
    /// Starts background periodic update checks.
    /// </summary>
    /// <param name="interval"></param>
    /// <exception cref="ConfigurationErrorsException"></exception>
    public void StartPeriodicUpdateChecks(TimeSpan? interval = null)
    {
        if (_monitoredApps.IsEmpty)
        {
            throw new ConfigurationErrorsException($"No apps configured to monitor");
        }

        if (_periodicCheckTask is not null && !_periodicCheckTask.IsCompleted)
            throw new InvalidOperationException("Periodic update checking already running.");

        if (interval.HasValue)
        {
            PeriodicCheckInterval = interval.Value;
        }

        _manualTriggerSignal = new TaskCompletionSource<(CancellationTokenSource, bool)>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        _periodicCheckCts = new CancellationTokenSource();
        _periodicCheckTask = Task.Factory.StartNew(
            () => PeriodicUpdateLoopAsync(_periodicCheckCts.Token),
            TaskCreationOptions.LongRunning).Unwrap();
    }

    /// <summary>
    /// Stops previously started background periodic update checks.
    /// </summary>
    public async Task StopPeriodicUpdateChecksAsync()
    {
        if (_periodicCheckCts is null)
        {
            return;
        }

        // Sends a cancel signal
        _periodicCheckCts.Cancel();

        try
        {
            if (_periodicCheckTask is not null)
            {
                await _periodicCheckTask.ConfigureAwait(false);
            }
            else
            {
                return;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            _periodicCheckCts.Dispose();
            _periodicCheckCts = null;
            _periodicCheckTask = null;
        }
    }

    /// <summary>
    /// Initiates an immediate update check by cancelling any periodic check and starting a new one.
    /// </summary>
    /// <remarks>Cancels any ongoing periodic update check to ensure the manual check takes priority. The
    /// operation is thread-safe. Only one update check can run at a time; if an update check is already in progress,
    /// calling this method has no effect.</remarks>
    /// <param name="checkQuitely"></param>
    public void CheckUpdates(bool checkQuitely)
    {
        lock (_manualTriggerLock)
        {
            if (CanCheckUpdate)
            {
                var cts = new CancellationTokenSource();
                _manualTriggerSignal?.TrySetResult((cts, checkQuitely));
            }
        }
    }

    /// <summary>
    /// Retrieves all available updates for the specified application asynchronously.
    /// </summary>
    /// <param name="appName">The name of the application to check for updates. Cannot be null, empty, or consist only of white-space characters.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>An array of objects implementing <see cref="IUpdateInfo"/> representing the available updates for the specified
    /// application.</returns>
    /// <exception cref="ArgumentException">Thrown if <paramref name="appName"/> is null, empty, consists only of white-space characters, or does not match
    /// any monitored application.</exception>
    private async Task<IUpdateInfo[]?> GetAllUpdateItemsAsync(string appName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appName);

        if (!_monitoredApps.TryGetValue(appName, out var monitor))
        {
            throw new ArgumentException($"No item found with name {appName}", nameof(appName));
        }

        var url = monitor.UpdateChannelUrls[UpdateChannel];
        return await monitor.Provider.GetAllUpdateItemsAsync(url, monitor.InstalledVersion, cancellationToken);
    }

    /// <summary>
    /// Updates the installed version of the application monitor based on the specified update information.
    /// </summary>
    private void UpdateInstalledVersion(AppMonitorInfo monitor, IUpdateInfo?[] updates)
    {
        IEnumerable<IProduct?> products = updates.Where(update => update is not null)
                                                 .SelectMany(update => update?.ProductSuitInfo?.Products ?? Enumerable.Empty<IProduct?>())
                                                 .Where(product => product is not null);

        foreach (Product product in products!)
        {
            var installedVersion = monitor.ProductConfig.FirstOrDefault(config => config.Name.Equals(product.Name, StringComparison.InvariantCultureIgnoreCase))?.InstalledVersion;
            if (installedVersion is not null)
            {
                product.InstalledVersion = installedVersion;
            }
        }
    }

    /// <summary>
    /// Retrieves all available update items for the specified application asynchronously and updates installed
    /// versions.
    /// </summary>
    /// <remarks>This method logs information about each update item if debug logging is enabled. Ensure that
    /// the requested update channel is configured for the application before calling this method.</remarks>
    /// <param name="appName">The name of the application for which to retrieve update items. Cannot be null, empty, or consist only of
    /// white-space characters.</param>
    /// <param name="updateChannel">The update channel to query for available updates. Specifies the release channel such as Stable, Beta, or
    /// Dev.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>An array of objects that implement the IUpdateInfo interface, representing the available update items for the
    /// specified application and channel. Returns an empty array if no updates are available.</returns>
    /// <exception cref="ArgumentException">Thrown if the specified application name is not monitored or if the update channel is not configured for
    /// the application.</exception>
    public async Task<IUpdateInfo[]?> GetAllUpdateItemsAsync(string appName, UpdateChannel updateChannel, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appName);

        _logger.LogInformation("Trying to get all the update items for the app {appName} on channel {updateChannel}", appName, updateChannel);

        if (!_monitoredApps.TryGetValue(appName, out var monitor))
        {
            throw new ArgumentException($"No item found with name {appName}", nameof(appName));
        }

        if (!monitor.UpdateChannelUrls.TryGetValue(updateChannel, out var url))
        {
            throw new ArgumentException($"No update channel URL found for {updateChannel}", nameof(updateChannel));
        }

        var items = await monitor.Provider.GetAllUpdateItemsAsync(url, monitor.InstalledVersion, cancellationToken);
        UpdateInstalledVersion(monitor, items);

        if (_logger.IsEnabled(LogLevel.Debug))
        {
            var updates = string.Join(Environment.NewLine, items?.Select(item =>
                                                                   $"Product Version = {item.ProductSuitInfo?.Version}:{Environment.NewLine}" +
                                                                   string.Join(Environment.NewLine, item.ProductSuitInfo?.Products?.Select(product => $"\t{product?.Name} => {product?.InstalledVersion} > {product?.Version} = {product?.Status}") ?? [])) ?? Enumerable.Empty<string>());
            _logger.LogDebug("Retrieved {count} update items.{newLine}{updates}", items?.Length, Environment.NewLine, updates);
        }

        return items;
    }

    /// <summary>
    /// Checks whether a ThreatProtection update is available based on the current MELVINIX.Updates version.
    /// </summary>
    /// <param name="currentMelvinixVersion">The version of the currently running MELVINIX.Updates library.</param>
    /// <param name="installedTpVersion">The installed ThreatProtection version.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>
    /// A task that returns <see cref="ThreatProtectionUpdateInfo"/> indicating update availability and download URL.
    /// </returns>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="currentMelvinixVersion"/> or <paramref name="installedTpVersion"/> is null.</exception>
    public async Task<ThreatProtectionUpdateInfo> CheckThreatProtectionUpdateAsync(Version currentMelvinixVersion, Version installedTpVersion, CancellationToken cancellationToken = default)
    {
        if (currentMelvinixVersion == null)
            throw new ArgumentNullException(nameof(currentMelvinixVersion));
        if (installedTpVersion == null)
            throw new ArgumentNullException(nameof(installedTpVersion));

        try
        {
            var updateItems = await GetAllUpdateItemsAsync(ApplicationHelper.ApplicationName, cancellationToken)
                .ConfigureAwait(false);

            if (updateItems == null || updateItems.Length == 0)
            {
                _logger.LogWarning("No update items found in Sparkle XML feed");
                return ThreatProtectionUpdateInfo.NoUpdate();
            }

            var (updateAvailable, downloadUrl) = Helpers.AppUpdateHelper.CheckThreatProtectionUpdate(updateItems, currentMelvinixVersion, installedTpVersion, ApplicationHelper.ThreatProtectionAppName);

            if (updateAvailable)
            {
                _logger.LogInformation("TP update available: v{Installed}", installedTpVersion);
                return ThreatProtectionUpdateInfo.UpdateAvailableWith(downloadUrl, currentMelvinixVersion.ToString());
            }

            _logger.LogInformation("TP up to date (installed: v{Installed})", installedTpVersion);
            return ThreatProtectionUpdateInfo.NoUpdate();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check TP update");
            return ThreatProtectionUpdateInfo.NoUpdate();
        }
    }
    #endregion

    #region Periodic Update Logic

    /// <summary>
    /// Periodic background loop to automatically trigger update checks. Can be manually re-triggered.
    /// </summary>
    private async Task PeriodicUpdateLoopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Periodic update check loop started...");
        CancellationTokenSource? periodicCTS = null;
        try
        {
            await _stateMachine!.ResetAsync();
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var delayTask = Task.Delay(_periodicCheckInterval, cancellationToken);
                    var manualTask = _manualTriggerSignal!.Task;

                    var firstCompleted = await Task.WhenAny(delayTask, manualTask);
                    if (ReferenceEquals(firstCompleted, manualTask) && manualTask.IsCompletedSuccessfully)
                    {
                        await HandleManualTriggerAsync(periodicCTS, manualTask);
                        continue;
                    }

                    // 2.  Outer cancel.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogInformation("Cancellation signal detected—shutting down periodic update-check loop.");
                        break;
                    }

                    _logger.LogInformation("Periodic delay elapsed, starting update.");
                    periodicCTS?.Dispose();
                    periodicCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    await CheckUpdatesForAllAppsAsyncInternal(periodicCTS, checkQuitely: true);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error occurred during periodic update check.");
                }
            }
        }
        finally
        {
            _logger.LogInformation("Periodic update check loop ended.");
            periodicCTS?.Dispose();
        }
    }

    /// <summary>
    /// Execute manual triggered task to cancel any ongoing periodic update check and start a new check immediately.
    /// </summary>
    private async Task HandleManualTriggerAsync(CancellationTokenSource? periodicCTS, Task<(CancellationTokenSource, bool)> manualTriggerTask)
    {
        _logger.LogInformation("Manual update triggered. Cancelling any ongoing periodic update.");

        // Cancel periodic token
        periodicCTS?.Cancel();

        var (tokenSource, checkQuietly) = manualTriggerTask.Result;
        try
        {
            await CheckUpdatesForAllAppsAsyncInternal(tokenSource, checkQuietly);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Manual trigger update check cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error occurred during manual trigger update check");
        }

        Interlocked.CompareExchange(ref _currentCycleCheckCts, null, tokenSource);
        tokenSource.Dispose();

        lock (_manualTriggerLock)
        {
            _manualTriggerSignal = new TaskCompletionSource<(CancellationTokenSource, bool)>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// Cancels the ongoing update check cycle.
    /// </summary>
    /// <returns></returns>
    public async Task CancelUpdateCheckAsync()
    {
        _currentCycleCheckCts?.Cancel();
        await _stateMachine!.MoveAsync(AppUpdateState.CheckCancelled);
    }

    #endregion

    #region Update Download Logic

    /// <summary>
    /// Step 2 of update process: Download update and validate.
    /// </summary>
    /// <param name="updateInfo">The update to download.</param>
    /// <returns></returns>
    public async Task DownloadUpdateAsync(IUpdateInfo updateInfo)
    {
        try
        {
            var progressReporter = new ProgressReporter<DownloadProgressEventArgs>(HandleDownloadProgress);
            var result = await DownloadUpdateAsync(updateInfo, progressReporter);
            if (!result.IsSucceeded)
            {
                await _stateMachine!.MoveAsync(AppUpdateState.DownloadError, result);
                return;
            }
            await _stateMachine!.MoveAsync(AppUpdateState.DownloadFinished, result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while downloading update...");
            await _stateMachine!.ResetAsync();
        }
    }

    private async void HandleDownloadProgress(object? sender, DownloadProgressEventArgs progress)
    {
        try
        {
            switch (progress.Status)
            {
                case OperationPhase.Starting:
                    await _stateMachine!.MoveAsync(AppUpdateState.DownloadStarted, new object[] { sender, progress.ProgressInfo });
                    break;

                case OperationPhase.Completed:
                    await _stateMachine!.MoveAsync(AppUpdateState.DownloadProgress);
                    break;

                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while handling download progress");
        }
    }
    #endregion

    #region State Machine Logic

    /// <summary>
    /// Runs the registered state handlers for the current transition and applies the state they request.
    /// </summary>
    /// <param name="args">The data passed along with the transition.</param>
    private async Task HandleStateTransition(object? args)
    {
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Executing state handler for {previous} to {current} transition...", _stateMachine!.Previous, _stateMachine.Current);
        }

        try
        {
            var result = await ExecuteTransitionAsync(_stateMachine!.Previous, _stateMachine.Current, args);
            if (result?.IsHandled ?? false)
            {
                if (result.NextState == AppUpdateState.NotStarted)
                {
                    await _stateMachine.ResetAsync();
                }
                else
                {
                    await _stateMachine.MoveAsync(result.NextState, result.Result);
                }
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during state transition {Previous} to {Current}.", _stateMachine!.Previous, _stateMachine.Current);
            await _stateMachine.ResetAsync();
        }

        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Unhandled state transition {Previous} to {Current}.", _stateMachine!.Previous, _stateMachine.Current);
        }
    }

    /// <summary>
    /// Construct the state machine with all transitions.
    /// </summary>
    private void ConstructStateMachine()
    {
        _stateMachine = new StateMachineAsync<AppUpdateState>(AppUpdateState.NotStarted, HandleStateTransition)
                .Add(AppUpdateState.NotStarted, AppUpdateState.CheckStarted, HandleStateTransition)

                .Add(AppUpdateState.CheckStarted, AppUpdateState.CheckCancelled, HandleStateTransition)
                .Add(AppUpdateState.CheckCancelled, AppUpdateState.NotStarted, HandleStateTransition)

                .Add(AppUpdateState.CheckStarted, AppUpdateState.CheckFinished, HandleStateTransition)
                .Add(AppUpdateState.CheckStarted, AppUpdateState.CheckError, HandleStateTransition)
                .Add(AppUpdateState.CheckError, AppUpdateState.NotStarted, HandleStateTransition)

                .Add(AppUpdateState.CheckFinished, AppUpdateState.NoUpdateAvailable, HandleStateTransition)
                .Add(AppUpdateState.NoUpdateAvailable, AppUpdateState.NotStarted, HandleStateTransition)
                
                .Add(AppUpdateState.CheckFinished, AppUpdateState.UpdateAvailable, HandleStateTransition)

                .Add(AppUpdateState.UpdateAvailable, AppUpdateState.UpdateConfirmed, HandleStateTransition)

                .Add(AppUpdateState.UpdateAvailable, AppUpdateState.UpdatedSnoozed, HandleStateTransition)
                .Add(AppUpdateState.UpdatedSnoozed, AppUpdateState.NotStarted, HandleStateTransition)

                .Add(AppUpdateState.UpdateConfirmed, AppUpdateState.ValidateUpdate, HandleStateTransition)

                .Add(AppUpdateState.ValidateUpdate, AppUpdateState.ValidationSucceeded, HandleStateTransition)
                .Add(AppUpdateState.ValidateUpdate, AppUpdateState.ValidationFailed, HandleStateTransition)

                .Add(AppUpdateState.ValidationSucceeded, AppUpdateState.ReadyToInstall, HandleStateTransition)

                .Add(AppUpdateState.ReadyToInstall, AppUpdateState.DownloadInitiated, HandleStateTransition)

                .Add(AppUpdateState.DownloadInitiated, AppUpdateState.DownloadStarted, HandleStateTransition)

                .Add(AppUpdateState.DownloadStarted, AppUpdateState.DownloadError, HandleStateTransition)
                .Add(AppUpdateState.DownloadStarted, AppUpdateState.DownloadCancelled, HandleStateTransition)
                .Add(AppUpdateState.DownloadStarted, AppUpdateState.DownloadProgress, null)   // From here on we have an ongoing download
                
                .Add(AppUpdateState.DownloadError, AppUpdateState.RetryDownload, HandleStateTransition)
                .Add(AppUpdateState.DownloadError, AppUpdateState.DownloadCancelled, HandleStateTransition)
                .Add(AppUpdateState.RetryDownload, AppUpdateState.DownloadInitiated, HandleStateTransition)

                .Add(AppUpdateState.DownloadCancelled, AppUpdateState.NotStarted, HandleStateTransition)


                .Add(AppUpdateState.DownloadProgress, AppUpdateState.DownloadProgress, null)
                .Add(AppUpdateState.DownloadProgress, AppUpdateState.DownloadCancelled, HandleStateTransition)
                .Add(AppUpdateState.DownloadProgress, AppUpdateState.DownloadError, HandleStateTransition)
                .Add(AppUpdateState.DownloadProgress, AppUpdateState.DownloadFinished, HandleStateTransition)


                .Add(AppUpdateState.DownloadFinished, AppUpdateState.InstallerRunConfirmed, HandleStateTransition)
                .Add(AppUpdateState.DownloadFinished, AppUpdateState.InstallerRunCancelled, HandleStateTransition)

                .Add(AppUpdateState.NotStarted, AppUpdateState.Installing, HandleStateTransition)
                .Add(AppUpdateState.ReadyToInstall, AppUpdateState.Installing, HandleStateTransition)
                .Add(AppUpdateState.Installing, AppUpdateState.Installed, HandleStateTransition)
                .Add(AppUpdateState.NotStarted, AppUpdateState.Installed, HandleStateTransition);
    }
    #endregion

    #region IDisposable Implementation
    public void Dispose()
    {
        _checkSemaphore?.Dispose();
        _downloadSemaphore?.Dispose();

        // Fire and forget stop
        _ = Task.Run(async () =>
        {
            await StopPeriodicUpdateChecksAsync();
        });
    }
    #endregion
}
