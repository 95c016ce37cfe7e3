// Stand-in for Prism's IDialogService extension ShowDialog(name).
namespace Prism.Services.Dialogs
{
    public static class DialogServiceExtensions
    {
        public static void ShowDialog(this IDialogService dialogService, string name)
        {
            dialogService.ShowDialog(name, new DialogParameters(), null);
        }
    }
}
