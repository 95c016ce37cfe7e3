// Stand-in for Prism's ThreadOption and SubscriptionToken.
namespace Prism.Events
{
    /// <summary>
    /// The thread a subscriber is called on.
    /// </summary>
    public enum ThreadOption
    {
        /// <summary>The publisher's thread, synchronously.</summary>
        PublisherThread,

        /// <summary>The SynchronizationContext captured when the event aggregator was created (the UI thread in the app); the publisher's thread if there was none.</summary>
        UIThread,

        /// <summary>A thread-pool thread.</summary>
        BackgroundThread
    }

    /// <summary>
    /// Identifies one subscription, for Unsubscribe and Contains.
    /// </summary>
    public sealed class SubscriptionToken
    {
    }
}
