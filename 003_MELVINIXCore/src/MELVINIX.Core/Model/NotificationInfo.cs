/*
 * Describes one tray balloon notification: title, message, a caller-chosen group value, a WinForms
 * tooltip icon and an optional action.
 */
using System;
using System.Windows.Forms;

namespace MELVINIX.Core.Model;

public class NotificationInfo<T>
{
    public NotificationInfo()
    {
    }

    public NotificationInfo(string title, string message, T group, ToolTipIcon icon, Action action = null)
    {
        // The full constructor rejects a null title or message with ArgumentNullException; the
        // parameterless constructor with init setters accepts any values.
        Title = title ?? throw new ArgumentNullException(nameof(title));
        Message = message ?? throw new ArgumentNullException(nameof(message));

        Title = title;
        Message = message;
        Group = group;
        IconType = icon;
        Action = action;
    }

    public T Group { get; init; }

    public string Title { get; init; }

    public string Message { get; init; }

    public ToolTipIcon IconType { get; init; }

    public Action Action { get; init; }

    /// <summary>
    /// Formats as group=...;title=...;message=...;icon=..., with the group written through its own
    /// ToString.
    /// </summary>
    public override string ToString() => $@"group={Group};title={Title};message={Message};icon={IconType}";
}
