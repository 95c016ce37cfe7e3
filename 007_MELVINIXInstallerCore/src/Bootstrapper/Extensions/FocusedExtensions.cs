/*
 * Attached bool property IsFocused that lets XAML move keyboard focus. When it changes to true,
 * the element is focused, and a TextBox also has its caret moved to the end of its text.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bootstrapper.Extensions
{
    public static class FocusedExtension
    {
        public static readonly DependencyProperty IsFocusedProperty =
            DependencyProperty.RegisterAttached("IsFocused", typeof(bool), typeof(FocusedExtension),
                new PropertyMetadata(defaultValue: false, IsFocusChanged));

        public static bool GetIsFocused(DependencyObject element) => (bool)element?.GetValue(IsFocusedProperty);

        public static void SetIsFocused(DependencyObject element, bool value)
        {
            element?.SetValue(IsFocusedProperty, value);
        }

        /// <summary>
        /// Runs only on an actual value change, so setting true while it is already true does
        /// nothing; the value must pass through false to refocus.
        /// </summary>
        private static void IsFocusChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (((bool)e.NewValue))
            {
                (element as UIElement)?.Focus();

                if (element is TextBox textBox)
                {
                    textBox.CaretIndex = textBox.Text.Length;
                }
            }
        }
    }
}
