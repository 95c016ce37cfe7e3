/*
 * A Prism event that delivers a ModuleRegistration to its subscribers.
 */
using CyviNor.Dtos;
using Prism.Events;

namespace CyviNor.Events
{
    public class ModuleRegistrationEvent : PubSubEvent<ModuleRegistration>
    {
    }
}
