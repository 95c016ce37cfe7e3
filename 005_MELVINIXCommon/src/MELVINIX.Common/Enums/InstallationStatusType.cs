/*
 * Installation lifecycle states; NotStarted is zero and therefore the default value.
 */
namespace MELVINIX.Common.Enums;

public enum InstallationStatusType
{
    NotStarted,
    NotInstalled,
    Preparing,
    Installing,
    Installed,
    Failed,
    PendingReboot,
    Cancelled
}
