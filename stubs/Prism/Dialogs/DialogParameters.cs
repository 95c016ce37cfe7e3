// Stand-in for Prism's DialogParameters and DialogResult.
using Prism.Common;

namespace Prism.Services.Dialogs
{
    public class DialogParameters : ParametersBase, IDialogParameters
    {
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult()
        {
        }

        public DialogResult(ButtonResult result)
        {
            Result = result;
        }

        public DialogResult(ButtonResult result, IDialogParameters parameters)
        {
            Result = result;
            Parameters = parameters ?? new DialogParameters();
        }

        public ButtonResult Result { get; }

        public IDialogParameters Parameters { get; } = new DialogParameters();
    }
}
