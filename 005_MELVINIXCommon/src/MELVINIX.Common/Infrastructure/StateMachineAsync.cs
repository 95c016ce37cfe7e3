/*
 * Async state machine over an enum, with transitions registered as (from, to, handler) entries.
 * MoveAsync queues each request, and only one caller at a time drains the queue and applies the
 * transitions in order; requests with no entry matching the current state are skipped. Current and
 * Previous are stored through BindableProperty, and StateChanged is raised when setting Current
 * reports a change.
 */
using System.Collections.Concurrent;
using MELVINIX.Common.Bindings;
namespace MELVINIX.Common.Infrastructure;

public class StateMachineAsync<T> : BindableProperty
    where T : Enum
{
    private readonly T _initialState;
    private readonly Func<object, Task> _initialStateCallback;
    private readonly List<State> _states = new();
    private readonly ConcurrentQueue<(T state, object args)> _transitionQueue = new();
    /// <summary>
    /// 1 while one caller is draining the queue, 0 otherwise; switched atomically with Interlocked.
    /// </summary>
    private int _isTransitioning = 0;

    public event Action<T, T> StateChanged;

    public T Current
    {
        get => Get<T>();
        private set
        {
            if (this.Set(value))
            {
                StateChanged?.Invoke(Previous, value);
            }
        }
    }

    public T Previous
    {
        get => Get<T>();
        private set => this.Set(value);
    }

    public StateMachineAsync(T initialState, Func<object, Task> initialStateCallback)
    {
        _initialState = initialState;
        _initialStateCallback = initialStateCallback;
        Current = Previous = initialState;
    }

    /// <summary>
    /// A second registration of the same from/to pair is ignored, so the first handler stays.
    /// Returns this so registrations can be chained.
    /// </summary>
    public StateMachineAsync<T> Add(T fromState, T toState, Func<object, Task> handler = null)
    {
        bool alreadyExists = _states.Any(f => f.CurrentState.Equals(fromState) && f.TransitionState.Equals(toState));
        if (!alreadyExists)
        {
            _states.Add(new State(fromState, toState, handler));
        }
        return this;
    }

    public async Task<bool> MoveAsync(T targetState, object args = null)
    {
        _transitionQueue.Enqueue((targetState, args));

        // A concurrent caller leaves its request queued for the active drainer and returns false
        // at once, before that request is applied.
        if (Interlocked.CompareExchange(ref _isTransitioning, 1, 0) != 0)
        {
            return false;
        }

        try
        {
            while (_transitionQueue.TryDequeue(out var transition))
            {
                (T nextState, object transitionArgs) = transition;

                // With Add(A, B) registered and Current A, a request for C finds no entry and is
                // skipped, yet the call still returns true.
                State stateTransition = _states.FirstOrDefault(s => s.CurrentState.Equals(Current) && s.TransitionState.Equals(nextState));
                if (stateTransition is null)
                {
                    continue;
                }

                // Previous is set first so StateChanged, raised by the Current setter, reports the
                // old state.
                Previous = Current;
                Current = nextState;

                if (stateTransition.Handler is not null)
                {
                    // Awaited before the next queued request, so a handler runs after its state is
                    // already current, and any request it makes is queued for this same loop.
                    await stateTransition.Handler(transitionArgs);
                }
            }

            return true;
        }
        finally
        {
            Interlocked.Exchange(ref _isTransitioning, 0);
        }
    }

    /// <summary>
    /// Goes to the initial state directly, ignoring the transition table and the queue, then awaits
    /// the initial-state callback if one was given.
    /// </summary>
    public async Task ResetAsync(object args = null)
    {
        Previous = Current;
        Current = _initialState;
        await (_initialStateCallback?.Invoke(args) ?? Task.CompletedTask);
    }

    private class State
    {
        public T CurrentState { get; }
        public T TransitionState { get; }
        public Func<object, Task> Handler { get; }
        public State(T state, T transistionState, Func<object, Task> handler)
        {
            CurrentState = state;
            TransitionState = transistionState;
            Handler = handler;
        }
    }
}
