/*
 * A low-priority fallback state handler that runs the transition inherited from StateOrchestrator.
 * If no transition reports the state handled, it returns an unhandled result that points back to
 * NotStarted.
 */
using Microsoft.Extensions.Logging;
using MELVINIX.Updates.Enums;
using MELVINIX.Updates.Interfaces;

namespace MELVINIX.Updates.Handlers;

public class DefaultAppUpdateHandler : StateOrchestrator, IStateHandler {
    public virtual string AppName { get; } = "Default";
    public virtual string[] DependsOnAppList { get; } = [];
    protected readonly ILogger _logger;

    public DefaultAppUpdateHandler(ILoggerProvider loggerProvider) {
        // The logger category is built from the virtual AppName, for example App.Update::Default
        // for this class.
        _logger = loggerProvider.CreateLogger($"App.Update::{AppName}");
    }

    public virtual MELVINIX.Common.Enums.HandlerPriority HandlerPriority => MELVINIX.Common.Enums.HandlerPriority.Low;

    public virtual async Task<StateActionResult> HandleState(AppUpdateState prevState, AppUpdateState currentState, object args) {

        var result = await ExecuteTransitionAsync(prevState, currentState, args);
        // A null transition result counts as unhandled.
        if (result?.IsHandled ?? false) {
            return result;
        }

        return await Task.FromResult(new StateActionResult(false, AppUpdateState.NotStarted));
    }
}
