/*
 * Operation phases are numbered 1 to 9; zero, the default, is no named phase.
 */
namespace MELVINIX.Common.Enums;

public enum OperationPhase
{
    Starting = 1,
    Downloading = 2,
    Installing = 3,
    Finalizing = 4,
    Completed = 5,
    Failed = 6,
    Cancelled = 7,
    Uninstalling = 8,
    InProgress = 9
}
