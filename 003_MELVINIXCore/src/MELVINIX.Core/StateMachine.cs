using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MELVINIX.Common.Bindings;

namespace MELVINIX.Core
{
    /// <summary>
    /// Simple <see cref="Enum"/>-based state machine, used to control high-level application state in a predictable way.
    /// </summary>
    public class StateMachine<T>  : BindableProperty where T : Enum
    {
        /// <summary>
        /// Holds one entry per (from, to) pair; Add refuses duplicates.
        /// </summary>
        private class State
        {
            // This class is instantiated by Add for every complete transition scenario.
            public State(T state, T transistionState, Action<object> handler)
            {
                this.CurrentState = state;
                this.TransistionState = transistionState;
                this.Handler = handler;
            }

            /// <summary>
            /// Current state
            /// </summary>
            public T CurrentState { get; }

            /// <summary>
            /// The state to transition to
            /// </summary>
            public T TransistionState { get; }

            /// <summary>
            /// An action to complete the transition
            /// </summary>
            public Action<object>? Handler { get; }
        }

        private readonly List<State> _states = new List<State>();
        private readonly T _initialState;

        /// <summary>
        /// Called when the state is reset and we need to apply
        /// the logic for the current app states
        /// </summary>
        private readonly Action<object?> _initialStateCallback;

        public StateMachine(T initialState, Action<object?> initialStateCallback)
        {
            _initialState = initialState;
            _initialStateCallback = initialStateCallback;

            // Sets the start state directly. No handler or callback runs here.
            this.Current = initialState;
        }

        /// <summary>
        /// The current state
        /// </summary>
        public T Current
        {
            get => Get<T>();
            // Only the constructor, Move, MoveAsync and Reset change Current.
            private set => Set(value);    
        }

        /// <summary>
        /// Fluent API so that you can build a state machine like this:
        /// 
        /// .Add(MachineState.Connecting, MachineState.Connected, handler)
        ///   .Move(MachineState.Connected)
        /// 
        /// ... but you don't have to add(), if you just want to move().
        ///
        /// .Move() is the only way to alter the machine state.
        /// </summary>
        public StateMachine<T> Add(T fromState, T toState, Action<object?>? handler = null)
        {
            // If the pair already exists, the new handler is dropped and the first one registered
            // stays in use.
            bool exists = _states.Any(a =>
                a.CurrentState.Equals(fromState) &&
                a.TransistionState.Equals(toState));

            if (!exists)
            {
                _states.Add(new State(fromState, toState, handler));
            }

            return this;
        }

        /// <summary>
        /// Perform a state transition, if the <see cref="Current"/> to <paramref name="targetState"/>
        /// transition exists.
        /// 
        /// Transistions are defined in <see cref="Add"/>.
        /// .Move() and .MoveAsync() are the only ways to alter the machine state.
        /// </summary>
        /// <returns>True if the transition exists and moved successfully, false otherwise.</returns>
        public bool Move(T targetState, object? args = null)
        {
            bool result = false;
            // Only an exact Current-to-target entry matches. Moving to the current state needs an
            // explicit (s, s) entry.
            var stateHandler = _states.FirstOrDefault(a =>
                a.CurrentState.Equals(Current) &&
                a.TransistionState.Equals(targetState));

            if (stateHandler != null)
            {
                result = true;
                // Current changes before the handler runs, so the handler sees the new state. If
                // the handler throws, the state remains changed.
                Current = targetState;
                stateHandler?.Handler?.Invoke(args);
            }

            return result;
        }

        /// <summary>
        /// Perform a state transition asynchronously, if the <see cref="Current"/> to <paramref name="targetState"/>
        /// transition exists.
        /// 
        /// Transistions are defined in <see cref="Add"/>.
        /// .Move() and .MoveAsync() are the only ways to alter the machine state.
        /// </summary>
        /// <returns>True if the transition exists and moved successfully, false otherwise.</returns>
        public async Task<bool> MoveAsync(T targetState, object? args = null)
        {
            bool result = false;
            var stateHandler = _states.FirstOrDefault(a =>
                a.CurrentState.Equals(Current) &&
                a.TransistionState.Equals(targetState));

            if (stateHandler != null)
            {
                result = true;
                // The state changes before the handler starts. The handler runs on a thread-pool
                // thread, and any exception surfaces through the await after Current has already
                // moved.
                Current = targetState;

                if (stateHandler.Handler != null)
                {
                    await Task.Run(() => stateHandler.Handler(args));
                }
            }

            return result;
        }

        /// <summary>
        /// Go back to the <see cref="Current"/> to the start state.
        /// </summary>
        public void Reset(object? args = null)
        {
            // Bypasses the transition table, so any state can reset to the initial state.
            Current = _initialState;

            _initialStateCallback?.Invoke(args);
        }
    }
}
