using MELVINIX.Updates.Enums;

namespace MELVINIX.Updates;

/// <summary>
/// Represents the result of an attempt to handle a specific state within the update process.
/// </summary>
/// <remarks>The IsHandled property is used to determine 
/// whether the state transition has been fully processed by a handler. 
/// If set to true, no further handlers are invoked for the transition. 
/// If set to false, the next eligible handler in the chain is tried; 
/// when no handler sets it to true, an unhandled result is returned.</remarks>
/// <param name="IsHandled">Indicates whether the specified state transition has been fully handled.</param>
/// <param name="NextState">Defines the next state to transition to after the current state is handled.</param>
/// <param name="Result">Represents the result of the action handled by the provider.</param>
public record StateActionResult(bool IsHandled = false, AppUpdateState NextState = AppUpdateState.NotStarted, Object Result = null)
{
	/// <summary>
	/// Handled, back to NotStarted, no result. One shared instance works because record properties
	/// are init-only.
	/// </summary>
	public static StateActionResult Reset { get; } = new StateActionResult(true, AppUpdateState.NotStarted, null);
}
