/*
 * Radio button that, while IsOptional is true (the default), can be cleared by clicking it again
 * when it is already checked. It also exposes an ImageStyle property and supplies a
 * CustomRadioButtonAutomationPeer built with Strings.Button.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using CyviNor.Common.Utils;
using CyviNor.Enums;
using MELVINIX.Assets;

namespace CyviNor.Controls
{
    public class OptionalRadioButton : RadioButton
    {
        public static readonly DependencyProperty IsOptionalProperty =
            DependencyProperty.Register(nameof(IsOptional),
                typeof(bool),
                typeof(OptionalRadioButton),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ImageStyleProperty =
            DependencyProperty.Register(nameof(ImageStyle),
                typeof(Style),
                typeof(OptionalRadioButton));

        public Style ImageStyle
        {
            get => (Style)GetValue(ImageStyleProperty);
            set => SetValue(ImageStyleProperty, value);
        }

        public bool IsOptional
        {
            get => (bool)GetValue(IsOptionalProperty);
            set => SetValue(IsOptionalProperty, value);
        }

        protected override void OnClick()
        {
            // The checked state is read before base.OnClick, which checks the button; only a
            // button that was already checked, not false or null, is cleared afterwards.
            bool? wasChecked = IsChecked;

            base.OnClick();

            if (IsOptional && wasChecked == true)
            {
                IsChecked = false;
            }
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new CustomRadioButtonAutomationPeer(this, Strings.Button);
        }
    }
}
