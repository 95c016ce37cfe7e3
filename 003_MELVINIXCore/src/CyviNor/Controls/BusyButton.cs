/*
 * Extends Button with a bindable IsBusy flag; the class itself does nothing with the value,
 * leaving it for styles, templates or bindings to read.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyviNor.Controls
{
    public class BusyButton : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            nameof(IsBusy),
            typeof(bool),
            typeof(BusyButton));

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }


        public BusyButton()
        {
        }
    }
}
