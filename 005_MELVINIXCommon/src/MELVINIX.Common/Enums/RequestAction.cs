namespace MELVINIX.Common.Enums;

/// <summary>
/// Explicit values start at 1, so default(RequestAction) matches no action, and reordering members
/// leaves their numbers unchanged.
/// </summary>
public enum RequestAction
{
    /// <summary>
    /// Request to install a new product version.
    /// </summary>
    Install = 1,

    /// <summary>
    /// Request to update an existing product to a newer version.
    /// </summary>
    Update = 2,

    /// <summary>
    /// Request to uninstall an existing product.
    /// </summary>
    Uninstall = 3,

    /// <summary>
    /// Query the current status of an operation.
    /// </summary>
    GetStatus = 4,

    /// <summary>
    /// Cancel an in-progress operation.
    /// </summary>
    CancelOperation = 5,

    /// <summary>
    /// Request a list of all active operations.
    /// </summary>
    ListOperations = 6,

    /// <summary>
    /// Lightweight liveness check.
    /// </summary>
    Heartbeat = 7,

    /// <summary>
    /// Gracefully stop the Master Service.
    /// </summary>
    Shutdown = 8
}
