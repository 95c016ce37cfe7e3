namespace CyviNor.Model
{
    /// <summary>
    /// Holds navigation route pointers.
    /// </summary>
    public class NavigationRoutePointer
    {
        /// <summary>
        /// Gets or sets the route.
        /// </summary>
        public NavigationRoute Route { get; set; }
        /// <summary>
        /// Gets or sets the index of the spotlight.
        /// </summary>
        /// <value>
        /// The index of the spotlight.
        /// </value>
        public int SpotlightIndex { get; set; }
        /// <summary>
        /// Gets or sets the index of the route.
        /// </summary>
        /// <value>
        /// The index of the route.
        /// </value>
        public int RouteIndex { get; set; }
    }
}
