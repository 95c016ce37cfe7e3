/*
 * A Prism event with a nullable KeyboardShortcutType payload, so subscribers must handle null.
 */
using CyviNor.Enums;
using Prism.Events;

namespace CyviNor.Events
{
    public class KeyboardShortcutEvent : PubSubEvent<KeyboardShortcutType?>
    {
    }
}
