/*
 * Service states with implicit values from zero, so NotRunning is the default.
 */
namespace MELVINIX.Common.Enums;

public enum ServiceStatus
{
    NotRunning,
    Started,
    AlreadyRunning,
    Disabled,
    NotFound,
    TimeOut,
    Failed,
    Stopped
}
