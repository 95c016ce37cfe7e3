using System.Windows;
using MELVINIX.Services.Dialogs.Dtos;
using Prism.Services.Dialogs;
using UILib.Utils;
using MELVINIX.Assets;

namespace CyviNor.Utils
{
    public static class DialogActionHelper
    {
        // Creates a new button with the specified text, value, style, visibility, alignment, default, and cancel properties.
        public static DialogAction CreateButton(string buttonText, ButtonResult value, Style? style = null, Visibility? visibility = null, HorizontalAlignment? alignment = null, bool? isDefault = null, bool? isCancel = null)
        {
            return new DialogAction
            {
                ButtonText = buttonText,
                Value = value,
                Style = style ?? ResourceHelper.SecondaryButton,
                HorizontalAlignment = alignment ?? HorizontalAlignment.Right,
                Visibility = visibility ?? Visibility.Visible,
                IsDefault = isDefault ?? false,
                IsCancel = isCancel ?? false
            };
        }

        // Creates a new dialog action element with the specified button text and value.
        public static DialogActionEx CreateActionButton(string buttonText, ButtonResult value, Style? style = null, bool? isDefault = null, bool? isCancel = null, Func<Task<bool>>? action = null)
        {
            return new DialogActionEx
            {
                ButtonText = buttonText,
                Value = value,
                Style = style ?? ResourceHelper.SecondaryButton,
                IsDefault = isDefault ?? false,
                IsCancel = isCancel ?? false,
                Action = action
            };
        }

        // Creates an OK button with the option to make it the default button.
        public static DialogAction OkButton(bool isDefault = false) => CreateButton(Strings.OK, ButtonResult.OK, ResourceHelper.SecondaryButton, null, null, isDefault);

        // Creates a cancel button with the specified default value.
        public static DialogAction CancelButton(bool isDefault = false) => CreateButton(Strings.Cancel, ButtonResult.Cancel, ResourceHelper.CancelButton, null, null, isDefault, true);

        // Creates a custom OK button with the specified text and default value.
        public static DialogAction CustomOkButton(string text, bool isDefault = false) => CreateButton(text, ButtonResult.OK, ResourceHelper.SecondaryButton, null, null, isDefault);

        // Creates a close button for the dialog.
        public static DialogAction CloseButton() => CreateButton(Strings.Close, ButtonResult.Cancel, ResourceHelper.CancelButton);

        // Creates a "Yes" button with the option to set it as the default button.
        public static DialogAction YesButton(bool isDefault = false) => CreateButton(Strings.Yes, ButtonResult.Yes, ResourceHelper.SecondaryButton, null, null, isDefault);

        // Creates a "No" button with the specified default behavior.
        public static DialogAction NoButton(bool isDefault = false) => CreateButton(Strings.No, ButtonResult.No, ResourceHelper.CancelButton, null, null, isDefault);
    }
}
