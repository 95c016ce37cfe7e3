namespace MELVINIX.Common.Enums;

/// <summary>
/// Values start at 1, so default(AckStatus), which is 0, matches no named member.
/// </summary>
public enum AckStatus
{
    /// <summary>
    /// Request was accepted and operation will proceed
    /// </summary>
    Success = 1,

    /// <summary>
    /// Request was rejected due to error (e.g., already running, invalid state)
    /// </summary>
    Error = 2,

    /// <summary>
    /// Request was malformed or contained invalid parameters
    /// </summary>
    InvalidRequest = 3,

    /// <summary>
    /// Action type was not recognized or not supported
    /// </summary>
    UnknownCommand = 4,

    /// <summary>
    /// Referenced operation does not exist in the system.
    /// </summary>
    OperationNotFound = 5
}
