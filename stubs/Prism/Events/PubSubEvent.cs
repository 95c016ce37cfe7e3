// Stand-in for Prism's PubSubEvent and PubSubEvent<TPayload>: Subscribe (thread option, keep-alive, filter), Publish, Unsubscribe.
using System;

namespace Prism.Events
{
    /// <summary>
    /// An event without payload.
    /// </summary>
    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action)
        {
            return Subscribe(action, ThreadOption.PublisherThread, false);
        }

        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption)
        {
            return Subscribe(action, threadOption, false);
        }

        public SubscriptionToken Subscribe(Action action, bool keepSubscriberReferenceAlive)
        {
            return Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive);
        }

        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            return AddSubscription(action, threadOption, keepSubscriberReferenceAlive, null);
        }

        public void Publish()
        {
            PublishToSubscribers(null, (action, _) => ((Action)action)());
        }

        public void Unsubscribe(Action subscriber)
        {
            RemoveSubscription(subscriber);
        }

        public bool Contains(Action subscriber)
        {
            return ContainsSubscription(subscriber);
        }
    }

    /// <summary>
    /// An event carrying a payload of type TPayload.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return Subscribe(action, ThreadOption.PublisherThread, false, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            return Subscribe(action, threadOption, false, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive)
        {
            return Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            return Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
        {
            Func<object, bool> payloadFilter = filter == null ? null : payload => filter((TPayload)payload);
            return AddSubscription(action, threadOption, keepSubscriberReferenceAlive, payloadFilter);
        }

        public void Publish(TPayload payload)
        {
            PublishToSubscribers(payload, (action, value) => ((Action<TPayload>)action)((TPayload)value));
        }

        public void Unsubscribe(Action<TPayload> subscriber)
        {
            RemoveSubscription(subscriber);
        }

        public bool Contains(Action<TPayload> subscriber)
        {
            return ContainsSubscription(subscriber);
        }
    }
}
