using System.Windows;
using System.Windows.Controls.Primitives;

namespace CyviNor.Controls
{
    /// <summary>
    /// The button that expands and collapses the navigation menu: each click flips <see cref="IsChecked"/>.
    /// </summary>
    public class ToggleMenu : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
            nameof(IsChecked),
            typeof(bool),
            typeof(ToggleMenu),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// True while the menu is expanded.
        /// </summary>
        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        protected override void OnClick()
        {
            SetCurrentValue(IsCheckedProperty, !IsChecked);
            base.OnClick();
        }
    }
}
