/*
 * A Prism event that delivers a NotificationMessage to its subscribers.
 */
using CyviNor.Dtos;
using Prism.Events;

namespace CyviNor.Events;

public class NotificationEvent : PubSubEvent<NotificationMessage>
{

}
