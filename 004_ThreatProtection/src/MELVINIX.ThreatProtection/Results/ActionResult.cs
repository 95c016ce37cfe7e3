/*
 * Carries the outcome of an operation as success, or as failure with a message and an optional
 * exception. The generic form adds a data payload.
 */
namespace MELVINIX.ThreatProtection.Results;

public class ActionResult
{
    public bool IsSuccess { get; init; }
    public string ErrorMessage { get; init; }
    public Exception Exception { get; init; }
    public static ActionResult Success() => new ActionResult { IsSuccess = true };
    /// <summary>
    /// The exception argument is optional and stays null when omitted.
    /// </summary>
    public static ActionResult Failure(string errorMessage, Exception exception = default) => new ActionResult { IsSuccess = false, ErrorMessage = errorMessage, Exception = exception };
}

public class ActionResult<T> : ActionResult
{
    public T Data { get; init; }
    /// <summary>
    /// Declared with "new" to hide the base factories, so calls on ActionResult&lt;T&gt; return the
    /// typed result and not the base one.
    /// </summary>
    public static new ActionResult<T> Success(T data) => new ActionResult<T> { IsSuccess = true, Data = data };
    public static new ActionResult<T> Failure(string errorMessage, Exception exception = default) => new ActionResult<T> { IsSuccess = false, ErrorMessage = errorMessage, Exception = exception };
}
