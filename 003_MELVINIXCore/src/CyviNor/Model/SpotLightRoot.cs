using MELVINIX.Core.Enums;
using System;

namespace CyviNor.Model
{
    /// <summary>
    /// Holds the spotlight root.
    /// </summary>
    public class SpotLightRoot
    {
        /// <summary>
        /// Gets or sets the spotlight identifier.
        /// </summary>
        /// <value>
        /// The spotlight identifier.
        /// </value>
        public int SpotlightID { get; set; }
        /// <summary>
        /// Gets or sets the route.
        /// </summary>
        /// <value>
        /// The route.
        /// </value>
        public NavigationRoute Route { get; set; }
        /// <summary>
        /// Gets or sets the application version.
        /// </summary>
        /// <value>
        /// The application version.
        /// </value>
        public Version AppVersion { get; set; }
        /// <summary>
        /// Gets or sets the maximum previous version.
        /// </summary>
        /// <value>
        /// The maximum previous version.
        /// </value>
        public Version MaxPreviousVersion { get; set; }
        /// <summary>
        /// Stays Automatic unless a caller assigns another trigger type.
        /// </summary>
        public TriggerType TriggerType { get; set; } = TriggerType.Automatic;
    }
}
