/*
 * Link checker feedback states: selection, sending, then sent, failed, expired or cancelled.
 */
namespace MELVINIX.Core.Enums;

public enum LinkCheckerFeedbackStates
{
    Unselected = 0,
    Selected = 1,
    Sending = 2,
    Sent = 3,
    Failed = 4,
    Expired = 5,
    Cancelled = 6,
}
