/*
 * Groups several Prism event types that have no members of their own. Each one only fixes its
 * payload type, which ranges from screen and setting enums to a list of port numbers and nullable
 * application details.
 */
using System.Collections.Generic;
using CyviNor.Enums;
using CyviNor.Model;
using Prism.Events;

namespace CyviNor.Events
{
    public class ModuleChangedEvent : PubSubEvent<ScreenType>
    {
    }

    public class RefreshAvailablePorts : PubSubEvent<List<ushort>>
    {
    }

    public class SelectedModuleEvent : PubSubEvent<ScreenType>
    {
    }

    public class SelectedSettingsTabEvent : PubSubEvent<SettingType>
    {

    }

    public class SplitTunnelingUnavailableAppsDetectedEvent : PubSubEvent<ApplicationDetails?>
    {
    }

    /// <summary>
    /// This is the non-generic PubSubEvent, so subscribers get a signal with no payload.
    /// </summary>
    public class ScheduledScansChangedEvent : PubSubEvent
    {

    }

    public class TutorialSetFirstSlideEvent : PubSubEvent
    {
    }

    public class ShowLoadingMapScreen : PubSubEvent<bool>
    {

    }

    public class ShowTutorialEvent : PubSubEvent<bool>
    {
    }
}
