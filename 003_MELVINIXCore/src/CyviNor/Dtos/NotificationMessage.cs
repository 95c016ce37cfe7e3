/*
 * Holds a notification's title, message and icon type as plain data.
 */
using CyviNor.Enums;

namespace CyviNor.Dtos;

public class NotificationMessage
{
    public string Title { get; set; }
    public string Message { get; set; }
    public NotificationIconType IconType { get; set; }
}
