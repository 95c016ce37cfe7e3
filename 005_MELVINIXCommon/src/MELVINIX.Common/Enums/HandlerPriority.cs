namespace MELVINIX.Common.Enums;

/// <summary>
/// Lower numbers run earlier. There is no 0, so default(HandlerPriority) is not a named priority
/// and is not Normal.
/// </summary>
public enum HandlerPriority
{
    /// <summary>
    /// 1 -> Runs first, guaranteed to execute before all other handlers.
    /// Use for security, auth checks, or critical validation.
    /// </summary>
    VeryHigh = 1,
    
    /// <summary>
    /// 2 -> Runs after VeryHigh priority handlers.
    /// Use for important validation or pre-processing steps.
    /// </summary>
    High = 2,

    /// <summary>
    /// 3 -> Standard priority, default for most handlers.
    /// Use for normal business logic processing.
    /// </summary>
    Normal = 3,
    
    /// <summary>
    /// 4 -> Runs after Normal priority handlers.
    /// Use for non-critical logic, cleanup tasks, or post-processing.
    /// </summary>
    Low = 4,
    
    /// <summary>
    /// 5 -> Runs last, after all other handlers complete.
    /// Use for cleanup, logging, or final transformations.
    /// </summary>
    VeryLow = 5
}
