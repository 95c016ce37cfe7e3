/*
 * A Prism pub-sub event whose payload is a single bool.
 */
using Prism.Events;

namespace CyviNor.Events;

public class AntivirusCheckBusyEvent : PubSubEvent<bool>
{
}
