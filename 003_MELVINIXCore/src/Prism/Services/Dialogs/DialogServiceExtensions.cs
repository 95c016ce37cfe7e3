using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyviNor.Enums;
using CyviNor.Services.Dialogs.ViewModels;
using CyviNor.Services.Dialogs.Views;
using CyviNor.Utils;
using MELVINIX.Core.Views;
using MELVINIX.Services.Dialogs.Dtos;
using UILib.Utils;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

// In Prism's namespace, as the callers expect: every file that shows these dialogs imports Prism.Services.Dialogs.
namespace Prism.Services.Dialogs
{
    /// <summary>
    /// The application's dialogs, opened by the name they are registered under (DialogView, ExtendedDialogView,
    /// LearnMoreConfirmation) with the parameters their view models read.
    /// </summary>
    public static class MessageDialogServiceExtensions
    {
        /// <summary>
        /// A message with an OK button.
        /// </summary>
        public static void ShowMessageBox(this IDialogService dialogService, string title, string message, bool canBeIgnored = false, Action<IDialogResult> callback = null)
        {
            DialogParameters parameters = CreateParameters(title, message, canBeIgnored);
            parameters.Add(nameof(DialogViewModel.DialogType), DialogType.CloseOnly.ToString());
            UIHelper.RunOnDisplayThread(() => dialogService.ShowDialog(nameof(DialogView), parameters, callback));
        }

        /// <summary>
        /// A message with the given buttons (an OK button if none); the result is the value of the button pressed.
        /// When it can be ignored, the result's parameters hold "IsIgnored" (the user's "don't ask again").
        /// </summary>
        public static void ShowDialog(this IDialogService dialogService, string title, string message, bool canBeIgnored = false, ICollection<DialogAction> buttons = null, Action<IDialogResult> callback = null)
        {
            DialogParameters parameters = CreateParameters(title, message, canBeIgnored);
            if (buttons != null)
            {
                parameters.Add(nameof(DialogViewModel.ActionList), buttons.ToList());
            }

            UIHelper.RunOnDisplayThread(() => dialogService.ShowDialog(nameof(DialogView), parameters, callback));
        }

        /// <summary>
        /// A question with Yes and No buttons.
        /// </summary>
        public static void ShowYesNoDialog(this IDialogService dialogService, string title, string message, bool canBeIgnored = false, Action<IDialogResult> callback = null)
        {
            List<DialogAction> buttons = new List<DialogAction>
            {
                DialogActionHelper.NoButton(),
                DialogActionHelper.YesButton(true)
            };

            dialogService.ShowDialog(title, message, canBeIgnored, buttons, callback);
        }

        /// <summary>
        /// A message that closes by itself after the period, or when the token is cancelled (result None), counting the seconds
        /// down in the message template ({0}); its Cancel button closes it with Cancel.
        /// </summary>
        public static void ShowClosableDialog(this IDialogService dialogService, string title, string message, string narratorTitle, string messageTemplateWithSeconds, TimeSpan closeAfterPeriod, CancellationToken cancellationToken, Action<IDialogResult> callback = null)
        {
            DialogParameters parameters = CreateParameters(title, message, false);
            parameters.Add(nameof(DialogViewModel.NarratorTitle), narratorTitle);
            parameters.Add(nameof(DialogViewModel.DialogType), DialogType.SelfClosableOrCloseOnly.ToString());
            parameters.Add(nameof(DialogViewModel.MessageTemplateWithSeconds), messageTemplateWithSeconds);
            parameters.Add(nameof(DialogViewModel.CloseAfterPeriod), closeAfterPeriod);
            parameters.Add(nameof(DialogViewModel.CancellationToken), cancellationToken);
            parameters.Add(nameof(DialogViewModel.ActionList), new List<DialogAction> { DialogActionHelper.CancelButton(true) });
            dialogService.ShowDialog(nameof(DialogView), parameters, callback);
        }

        /// <summary>
        /// A confirmation with a "learn more" link and a confirm button with the given text (the view's buttons close it).
        /// </summary>
        public static void ShowLearnMoreConfirmationDialog(this IDialogService dialogService, string title, string message, string learnMoreUrl, string confirmButtonText, bool canBeIgnored = false, Action<IDialogResult> callback = null)
        {
            DialogParameters parameters = CreateParameters(title, message, canBeIgnored);
            parameters.Add(nameof(LearnMoreConfirmationViewModel.LearnMoreUrl), learnMoreUrl);
            parameters.Add(nameof(LearnMoreConfirmationViewModel.ConfirmButtonText), confirmButtonText);
            dialogService.ShowDialog(nameof(LearnMoreConfirmation), parameters, callback);
        }

        /// <summary>
        /// A dialog with a title, a message, a description and an optional icon, whose buttons can run work before it closes
        /// (it stays open while the work runs and shows an error if the work fails).
        /// </summary>
        public static void ShowExtendedDialog(this IDialogService dialogService, string title, string message, string description = null, List<DialogActionEx> actions = null, Action<IDialogResult> callback = null, ToolTipIcon icon = ToolTipIcon.None)
        {
            DialogParameters parameters = new DialogParameters
            {
                { nameof(ExtendedDialogViewModel.Title), title },
                { nameof(ExtendedDialogViewModel.Message), message },
                { nameof(ExtendedDialogViewModel.Description), description },
                { nameof(ExtendedDialogViewModel.MessageType), icon }
            };

            if (actions != null)
            {
                parameters.Add(nameof(ExtendedDialogViewModel.ActionList), actions);
            }

            dialogService.ShowDialog(nameof(ExtendedDialogView), parameters, callback);
        }

        private static DialogParameters CreateParameters(string title, string message, bool canBeIgnored)
        {
            return new DialogParameters
            {
                { nameof(DialogViewModel.Title), title },
                { nameof(DialogViewModel.Message), message },
                { nameof(DialogViewModel.CanBeIgnored), canBeIgnored }
            };
        }
    }
}
