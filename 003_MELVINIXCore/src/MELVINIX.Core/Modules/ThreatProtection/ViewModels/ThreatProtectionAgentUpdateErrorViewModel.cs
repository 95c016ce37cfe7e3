/*
 * Shows an agent-update error panel with a retry button, and keeps both in step with the
 * compatibility service. The constructor subscribes to the service's StateChanged event and then
 * reads the state once, so the panel also reflects any state that existed before the subscription.
 * Each later change is passed to the display thread, where RefreshState copies the service's
 * visible and retry-in-progress flags into bindable properties. Retry failures are logged and do
 * not escape the command.
 */
using MELVINIX.Common.Bindings;
using MELVINIX.Core.Modules.ThreatProtection.Service;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using System;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels;

public class ThreatProtectionAgentUpdateErrorViewModel : BindableProperty
{
    private readonly ThreatProtectionCompatibilityService _compatibilityService;
    private readonly ILogger _logger;
    private DelegateCommand _retryUpdateCommand;

    public bool IsVisible { get => Get(defaultValue: false); private set => Set(value); }
    /// <summary>
    /// Raising CanExecuteChanged here re-queries the command's guard, so the retry button disables
    /// while the service reports a retry in progress and enables again once it stops.
    /// </summary>
    public bool IsRetryInProgress { get => Get(defaultValue: false); private set { Set(value); RetryUpdateCommand.RaiseCanExecuteChanged(); } }
    /// <summary>
    /// Created on first access and then cached. After the ConfigureAwait(false) await, only the
    /// catch block may run, and it touches no bindable state.
    /// </summary>
    public DelegateCommand RetryUpdateCommand => _retryUpdateCommand ??= new(async () =>
    {
        try { await _compatibilityService.RetryAgentUpdateAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogError(ex, "The Threat Protection agent update retry command threw."); }
    }, () => !IsRetryInProgress);

    public ThreatProtectionAgentUpdateErrorViewModel(ThreatProtectionCompatibilityService compatibilityService, ILoggerProvider loggerProvider)
    {
        Guard.Requires.NotNull(compatibilityService);
        Guard.Requires.NotNull(loggerProvider);
        _compatibilityService = compatibilityService;
        _logger = loggerProvider.CreateLogger(nameof(ThreatProtectionAgentUpdateErrorViewModel));
        _compatibilityService.StateChanged += OnCompatibilityStateChanged;
        RefreshState();
    }

    /// <summary>
    /// StateChanged may be raised off the UI thread, so the refresh is marshalled before any bound
    /// property is set.
    /// </summary>
    private void OnCompatibilityStateChanged() => UIHelper.RunOnDisplayThread(RefreshState);

    private void RefreshState()
    {
        (bool isVisible, bool isRetryInProgress) = _compatibilityService.GetState();
        IsVisible = isVisible;
        IsRetryInProgress = isRetryInProgress;
    }
}
