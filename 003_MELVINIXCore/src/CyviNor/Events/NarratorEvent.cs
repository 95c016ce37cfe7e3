/*
 * A Prism event whose payload is a plain string.
 */
using Prism.Events;

namespace CyviNor.Events;

public class NarratorEvent : PubSubEvent<string>
{
}
