/*
 * Keeps a current enum value and a list of registered state entries, each with a handler. Move
 * sets the current value to a registered state and starts its handler on the thread pool without
 * waiting for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Bootstrapper
{
    public class StateMachine<T> where T : Enum
    {
        private readonly List<State> States = new List<State>();

        public StateMachine(T initialState)
        {
            this.Current = initialState;
        }

        public StateMachine<T> Add(T state, T transistionState, Action<object> handler)
        {

            // Duplicates are judged by the state and transition pair together, and the first
            // registration wins.
            bool isExist = States.Any(a => a.CurrentState.Equals(state) && a.TransistionState.Equals(transistionState));

            if(!isExist)
            {
                States.Add(new State(state, transistionState, handler));
            }  
          
            return this;
        }

        public bool Move(T state, object args = null)
        {
            bool handled = false;
            // Takes the first entry for the state, so when several transitions share a state, only
            // the handler added first runs.
            var stateHandler = States.FirstOrDefault(a => a.CurrentState.Equals(state));

            if (stateHandler != null)
            {
                handled = true;

                Current = state;

                if (stateHandler.Handler != null)
                {
                    // Move returns before the handler finishes, and any exception the handler
                    // throws never reaches the caller.
                    Task.Run(() => stateHandler.Handler.Invoke(args));
                }
            }

            // Returns false for an unregistered state, and in that case Current is left unchanged.
            return handled;
        }

        public T Current { get; private set; }

        /// <summary>
        /// Represents a state and its transition.
        /// </summary>
        private class State
        {
            public T CurrentState;

            public T TransistionState;

            public Action<object> Handler;

            public State(T state, T transistionState, Action<object> handler)
            {
                CurrentState = state;
                TransistionState = transistionState;
                Handler = handler;
            }
        }
    }
}
