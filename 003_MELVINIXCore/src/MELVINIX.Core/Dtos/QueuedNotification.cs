/*
 * Holds a notification's title, message, Windows Forms tooltip icon and optional callback as
 * read-only values set once at construction.
 */
using System.Windows.Forms;

namespace MELVINIX.Core.Dtos;

public sealed class QueuedNotification(string title, string message, ToolTipIcon icon, Action? callback)
{
    public string Title { get; } = title;
    public string Message { get; } = message;
    public ToolTipIcon Icon { get; } = icon;
    public Action? Callback { get; } = callback;
}
