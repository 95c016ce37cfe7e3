/*
 * Update check results: none found, a user choice, failure or timeout.
 */
namespace CyviNor.Enums;

public enum UpdateCheckOutcome
{
    NoUpdate,
    UserDismissed,
    UserAccepted,
    CheckFailed,
    Timeout
}
