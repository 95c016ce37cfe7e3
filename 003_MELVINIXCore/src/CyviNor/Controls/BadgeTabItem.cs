/*
 * Adds one bindable boolean, ShowNotificationBadge, to a WPF tab item so that styles and bindings
 * can turn a badge on or off.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyviNor.Controls
{
    public class BadgeTabItem : TabItem
    {
        /// <summary>
        /// No metadata is passed, so the property starts as false, the default of bool.
        /// </summary>
        public static readonly DependencyProperty ShowNotificationBadgeProperty = 
            DependencyProperty.Register(nameof(ShowNotificationBadge), typeof(bool), typeof(BadgeTabItem));

        public bool ShowNotificationBadge
        {
            get
            {
                return (bool)GetValue(ShowNotificationBadgeProperty);
            }
            set
            {
                SetValue(ShowNotificationBadgeProperty, value);
            }
        }
    }
}
