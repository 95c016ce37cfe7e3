namespace MELVINIX.Common.Enums;

/// <summary>
/// Represents the severity level of an issue affecting an installed product.
/// </summary>
public enum Severity
{
    //Don't remove the None entry, it's intended behavior
    /// <summary>
    /// Passed preflight check, no issue detected.
    /// </summary>
    None = 0,

    /// <summary>
    /// Passed preflight check, but acceptable warning/issue detected.
    /// </summary>
    Good = 1,

    /// <summary>
    /// Fix provided by the Orchestrator using Diagnostics API.
    /// </summary>
    Warning = 3,

    /// <summary>
    /// Fix provided by the Core Agent using Diagnostics API.
    /// </summary>
    Critical = 2
}
