/*
 * Contract for handlers that react to update state transitions, ranked by a HandlerPriority value.
 */
using MELVINIX.Common.Enums;
using MELVINIX.Updates.Enums;

namespace MELVINIX.Updates.Interfaces;

public interface IStateHandler {
    Task<StateActionResult> HandleState(AppUpdateState prevState, AppUpdateState currentState, object args);

    HandlerPriority HandlerPriority { get; }
}
