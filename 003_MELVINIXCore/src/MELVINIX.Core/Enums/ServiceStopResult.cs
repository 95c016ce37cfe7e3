/*
 * Tells StopService's caller whether the service was already stopped or was stopped now.
 */
namespace MELVINIX.Core.Enums
{
    public enum ServiceStopResult
    {
        AlreadyStopped,
        Stopped
    }
}
