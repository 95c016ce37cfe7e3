/*
 * Feedback prompt progress: none, first shown, reminder shown, clicked.
 */
namespace MELVINIX.Core.Enums;

public enum FeedbackState
{
    None = 0,
    FirstShown = 1,
    ReminderShown = 2,
    Clicked = 3
}
