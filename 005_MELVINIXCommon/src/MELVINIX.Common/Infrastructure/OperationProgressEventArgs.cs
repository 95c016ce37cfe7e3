using MELVINIX.Common.Enums;
using System;

namespace MELVINIX.Common.Infrastructure;

/// <summary>
/// Generic version of OperationProgressEventArgs that provides type-safe progress information.
/// </summary>
/// <typeparam name="T">The type of progress information</typeparam>
public class OperationProgressEventArgs<T> : EventArgs
{
    /// <summary>
    /// The current status of the operation being reported.
    /// </summary>
    public OperationPhase Status { get; protected set; }

    /// <summary>
    /// The progress information containing detailed status of the operation.
    /// </summary>
    public T? ProgressInfo { get; protected set; }

    /// <summary>
    /// The exception that occurred during operation, if any.
    /// </summary>
    public Exception? Error { get; protected set; }

    #region Static Factory Methods

    /// <summary>
    /// Creates event args for operation started with type-safe progress info.
    /// </summary>
    public static OperationProgressEventArgs<T> Started(T progressInfo)
    {
        // The setters are protected, so code outside this class hierarchy gets Status,
        // ProgressInfo and Error only through these factories. Error stays null for every phase
        // except Failed.
        return new OperationProgressEventArgs<T>
        {
            Status = OperationPhase.Starting,
            ProgressInfo = progressInfo
        };
    }

    /// <summary>
    /// Creates event args for operation in progress with type-safe progress info.
    /// </summary>
    public static OperationProgressEventArgs<T> Progress(T progressInfo)
    {
        return new OperationProgressEventArgs<T>
        {
            Status = OperationPhase.InProgress,
            ProgressInfo = progressInfo
        };
    }

    /// <summary>
    /// Creates event args for operation completed with type-safe progress info.
    /// </summary>
    public static OperationProgressEventArgs<T> Completed(T progressInfo)
    {
        return new OperationProgressEventArgs<T>
        {
            Status = OperationPhase.Completed,
            ProgressInfo = progressInfo
        };
    }

    /// <summary>
    /// Creates event args for operation failed with type-safe progress info.
    /// </summary>
    public static OperationProgressEventArgs<T> Failed(Exception exception, T progressInfo)
    {
        // This is the only generic factory that sets Error. It keeps progressInfo alongside the
        // exception, so handlers receive both together.
        return new OperationProgressEventArgs<T>
        {
            Status = OperationPhase.Failed,
            Error = exception,
            ProgressInfo = progressInfo
        };
    }

    /// <summary>
    /// Creates event args for operation cancelled with type-safe progress info.
    /// </summary>
    public static OperationProgressEventArgs<T> Cancelled(T progressInfo)
    {
        return new OperationProgressEventArgs<T>
        {
            Status = OperationPhase.Cancelled,
            ProgressInfo = progressInfo
        };
    }

    #endregion
}

/// <summary>
/// Arguments for operation progress events that don't need specific progress information.
/// This is a non-generic version of OperationProgressEventArgs&lt;T&gt; for operations
/// that only need status notifications without progress data.
/// </summary>
public class OperationProgressEventArgs : OperationProgressEventArgs<object>
{
    #region Static Factory Methods

    /// <summary>
    /// Creates event args for operation completed without progress info.
    /// </summary>
    public static new OperationProgressEventArgs Completed(object? progressInfo = null)
    {
        // 'new' hides the generic Completed, so this one returns the non-generic type and lets
        // progressInfo be left out. Started and Progress are not redeclared, so calling them
        // through this class still yields OperationProgressEventArgs<object>.
        return new OperationProgressEventArgs
        {
            Status = OperationPhase.Completed,
            ProgressInfo = progressInfo
        };
    }

    /// <summary>
    /// Creates event args for operation failed without progress info.
    /// </summary>
    public static new OperationProgressEventArgs Failed(Exception exception, object? progressInfo = null)
    {
        // Error is set only here and in the generic Failed. Handlers checking Status == Failed can
        // expect Error to hold the passed exception.
        return new OperationProgressEventArgs
        {
            Status = OperationPhase.Failed,
            Error = exception,
            ProgressInfo = progressInfo
        };
    }

    /// <summary>
    /// Creates event args for operation cancelled without progress info.
    /// </summary>
    public static new OperationProgressEventArgs Cancelled(object? progressInfo = null)
    {
        return new OperationProgressEventArgs
        {
            Status = OperationPhase.Cancelled,
            ProgressInfo = progressInfo
        };
    }

    #endregion
}
