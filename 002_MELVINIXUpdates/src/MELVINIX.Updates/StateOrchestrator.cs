/*
 * Keeps a lock-guarded list of transition handlers, each tied to a from state and a to state, and
 * runs them for a requested transition. ExecuteTransitionAsync takes a snapshot of the matching
 * handlers under the lock, sorted by priority. It then awaits them one at a time outside the lock
 * and returns the first result marked handled, or an unhandled result if none is. Handlers
 * registered with AnyState match every state on that side.
 */
using MELVINIX.Common.Enums;
using MELVINIX.Updates.Enums;
using MELVINIX.Updates.Interfaces;

namespace MELVINIX.Updates;

public class StateOrchestrator
{
	/// <summary>
	/// Never assigned, so it holds default(AppUpdateState) and acts as the wildcard in matching.
	/// </summary>
	public static readonly AppUpdateState AnyState;

	private readonly List<StateHandler> _stateHandlers = new();
	private readonly object _lock = new();

	public void RegisterStateHandler(AppUpdateState fromState, AppUpdateState toState, Func<AppUpdateState, AppUpdateState, object, Task<StateActionResult>> handler, HandlerPriority priority)
	{
		ArgumentNullException.ThrowIfNull(handler, nameof(handler));

		// Removing any identical registration first means re-registering replaces it, for example
		// with a new priority, instead of adding a duplicate.
		UnregisterStateHandler(fromState, toState, handler);

		lock (_lock)
		{
			_stateHandlers.Add(new StateHandler(fromState, toState, handler, priority));
		}
	}

	public void UnregisterStateHandler(AppUpdateState fromState, AppUpdateState toState, Func<AppUpdateState, AppUpdateState, object, Task<StateActionResult>> handler)
	{
		ArgumentNullException.ThrowIfNull(handler, nameof(handler));

		lock (_lock)
		{
			// Delegate == compares target and method, so a fresh handler.HandleState delegate for
			// the same object matches the stored one.
			StateHandler existing = _stateHandlers.FirstOrDefault(h => h.FromState.Equals(fromState) && h.ToState.Equals(toState) && h.Handler == handler);
			if (existing != null)
			{
				_ = _stateHandlers.Remove(existing);
			}
		}
	}

	public void RegisterStateHandler(IStateHandler handler, HandlerPriority priority = HandlerPriority.Normal)
	{
		RegisterStateHandler(AnyState, AnyState, handler.HandleState, priority);
	}

	public void UnregisterStateHandler(IStateHandler handler)
	{
		UnregisterStateHandler(AnyState, AnyState, handler.HandleState);
	}

	public async Task<StateActionResult> ExecuteTransitionAsync(AppUpdateState currentState, AppUpdateState targetState, Object args)
	{
		List<StateHandler> eligibleHandlers;
		lock (_lock)
		{
			// OrderBy is stable, so handlers with equal priority run in registration order.
			// Working on the snapshot lets handlers register or unregister during a run without
			// affecting it.
			eligibleHandlers = _stateHandlers.Where(sh => (sh.FromState.Equals(currentState) || sh.FromState.Equals(AnyState)) && (sh.ToState.Equals(targetState) || sh.ToState.Equals(AnyState))).OrderBy(sh => sh.Priority).ToList();
		}

		foreach (StateHandler handler in eligibleHandlers)
		{
			// A null result counts as not handled. An exception from a handler propagates and
			// stops the remaining handlers.
			StateActionResult result = await handler.Handler(currentState, targetState, args);
			if (result?.IsHandled == true)
			{
				return result;
			}
		}

		return new StateActionResult(false, AppUpdateState.NotStarted, null);
	}

	private class StateHandler(AppUpdateState fromState, AppUpdateState toState, Func<AppUpdateState, AppUpdateState, object, Task<StateActionResult>> handler, HandlerPriority priority)
	{
		public AppUpdateState FromState { get; } = fromState;

		public AppUpdateState ToState { get; } = toState;

		public Func<AppUpdateState, AppUpdateState, object, Task<StateActionResult>> Handler { get; } = handler;

		public HandlerPriority Priority { get; } = priority;
	}
}
