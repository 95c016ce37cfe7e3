// Stand-in for Prism's EventBase: the subscriber list of one event, with weak or strong subscriber references and per-subscriber threads.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Prism.Events
{
    public abstract class EventBase
    {
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        /// <summary>
        /// Where UIThread subscribers run; set by the event aggregator from the context it captured.
        /// </summary>
        public SynchronizationContext SynchronizationContext { get; set; }

        public void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(subscription => subscription.Token == token);
            }
        }

        public bool Contains(SubscriptionToken token)
        {
            lock (_subscriptions)
            {
                return _subscriptions.Exists(subscription => subscription.Token == token);
            }
        }

        internal SubscriptionToken AddSubscription(Delegate action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Func<object, bool> filter)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            Subscription subscription = new Subscription(action, threadOption, keepSubscriberReferenceAlive, filter);
            lock (_subscriptions)
            {
                _subscriptions.Add(subscription);
            }

            return subscription.Token;
        }

        internal void RemoveSubscription(Delegate action)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(subscription => action.Equals(subscription.GetAction()));
            }
        }

        internal bool ContainsSubscription(Delegate action)
        {
            lock (_subscriptions)
            {
                return _subscriptions.Exists(subscription => action.Equals(subscription.GetAction()));
            }
        }

        /// <summary>
        /// Calls every live subscriber whose filter accepts the payload, each on its own thread option; drops collected subscribers.
        /// </summary>
        internal void PublishToSubscribers(object payload, Action<Delegate, object> invoke)
        {
            List<(Delegate Action, Subscription Subscription)> targets = new List<(Delegate Action, Subscription Subscription)>();
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(subscription => subscription.GetAction() == null);
                foreach (Subscription subscription in _subscriptions)
                {
                    Delegate action = subscription.GetAction();
                    if (action != null)
                    {
                        targets.Add((action, subscription));
                    }
                }
            }

            foreach ((Delegate action, Subscription subscription) in targets)
            {
                if (subscription.Filter != null && !subscription.Filter(payload))
                {
                    continue;
                }

                Dispatch(subscription.ThreadOption, () => invoke(action, payload));
            }
        }

        private void Dispatch(ThreadOption threadOption, Action call)
        {
            switch (threadOption)
            {
                case ThreadOption.BackgroundThread:
                    Task.Run(call);
                    break;
                case ThreadOption.UIThread when SynchronizationContext != null:
                    SynchronizationContext.Post(_ => call(), null);
                    break;
                default:
                    call();
                    break;
            }
        }

        private sealed class Subscription
        {
            private readonly Delegate _strongAction;
            private readonly WeakReference _target;
            private readonly MethodInfo _method;
            private readonly Type _delegateType;

            public Subscription(Delegate action, ThreadOption threadOption, bool keepAlive, Func<object, bool> filter)
            {
                if (keepAlive || action.Target == null)
                {
                    _strongAction = action;
                }
                else
                {
                    _target = new WeakReference(action.Target);
                    _method = action.Method;
                    _delegateType = action.GetType();
                }

                ThreadOption = threadOption;
                Filter = filter;
            }

            public SubscriptionToken Token { get; } = new SubscriptionToken();

            public ThreadOption ThreadOption { get; }

            public Func<object, bool> Filter { get; }

            /// <summary>
            /// The subscriber's delegate, or null once a weakly held subscriber was collected.
            /// </summary>
            public Delegate GetAction()
            {
                if (_strongAction != null)
                {
                    return _strongAction;
                }

                object target = _target.Target;
                return target == null ? null : _method.CreateDelegate(_delegateType, target);
            }
        }
    }
}
