/*
 * Close behaviour: ask through a dialog, hide to system tray, or quit.
 */
namespace CyviNor.Enums;

public enum ApplicationCloseType
{
    ShowDialogAndAsk,
    HideToSystemTray,
    QuitApplication
}
