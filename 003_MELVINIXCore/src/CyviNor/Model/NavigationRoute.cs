using MELVINIX.Common;
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Enums;
using MELVINIX.Core;
using MELVINIX.Core.Enums;

namespace CyviNor.Model
{
    /// <summary>
    /// Represents a user interface navigation route destination.
    /// </summary>
    public class NavigationRoute : BindableProperty
    {
        /// <summary>
        /// Gets or sets the navigation routes.
        /// </summary>
        public NavigationRoute[] Routes
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the element type.
        /// </summary>
        /// <value>
        /// The element type.
        /// </value>
        public ElementType Type
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the element name.
        /// </summary>
        /// <value>
        /// The element name.
        /// </value>
        public string ElementName
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the name of the parent element.
        /// </summary>
        /// <value>
        /// The name of the parent element.
        /// </value>
        public string ParentElementName
        {
            get => Get<string>(nameof(ParentElementName));
            set => Set(value);
        }

        /// <summary>
        /// Gets or sets the entitlement.
        /// </summary>
        /// <value>
        /// The entitlement.
        /// </value>
        public ProductAccess Entitlement
        {
            get => Get<ProductAccess>(nameof(Entitlement), ProductAccess.None);
            set => Set(value);
        }

        /// <summary>
        /// Gets or sets the spotlights.
        /// </summary>
        /// <value>
        /// The spotlights.
        /// </value>
        public Spotlight[] Spotlights
        {
            get;
            set;
        }
    }
}
