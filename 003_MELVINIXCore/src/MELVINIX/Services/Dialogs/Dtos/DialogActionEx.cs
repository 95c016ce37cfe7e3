using System;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using CyviNor.Helpers;
using UILib.Utils;

namespace MELVINIX.Services.Dialogs.Dtos
{
    /// <summary>
    /// A dialog button that can run work before the dialog closes: the dialog stays open, busy, while <see cref="Action"/> runs,
    /// and closes only if it reports success. Its text and style can also be given by key (as in the spotlight configuration).
    /// </summary>
    public class DialogActionEx : DialogAction
    {
        [JsonIgnore]
        public Func<Task<bool>> Action { get; set; }

        /// <summary>
        /// The key of the localized button text, used when no <see cref="DialogAction.ButtonText"/> is set.
        /// </summary>
        public string ButtonTextKey { get; set; }

        /// <summary>
        /// The key of the application style of the button, used when no <see cref="DialogAction.Style"/> is set.
        /// </summary>
        public string StyleKey { get; set; }

        public override string ButtonText
        {
            get => base.ButtonText ?? LocalizationHelper.Get(ButtonTextKey);
            set => base.ButtonText = value;
        }

        [JsonIgnore]
        public override Style Style
        {
            get => base.Style ?? (string.IsNullOrEmpty(StyleKey) ? null : ResourceHelper.GetStyle(StyleKey));
            set => base.Style = value;
        }
    }
}
