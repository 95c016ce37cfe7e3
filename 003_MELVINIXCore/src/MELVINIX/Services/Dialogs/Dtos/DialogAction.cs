using System.Text.Json.Serialization;
using System.Windows;
using Prism.Services.Dialogs;

namespace MELVINIX.Services.Dialogs.Dtos
{
    /// <summary>
    /// A button of a dialog: its text and look, and the result the dialog closes with when it is pressed.
    /// </summary>
    public class DialogAction
    {
        public virtual string ButtonText { get; set; }

        public ButtonResult Value { get; set; }

        [JsonIgnore]
        public virtual Style Style { get; set; }

        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Right;

        public Visibility Visibility { get; set; } = Visibility.Visible;

        /// <summary>
        /// The button pressed by Enter.
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// The button pressed by Escape.
        /// </summary>
        public bool IsCancel { get; set; }
    }
}
