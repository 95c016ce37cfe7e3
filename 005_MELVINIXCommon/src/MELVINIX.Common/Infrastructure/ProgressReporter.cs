/*
 * IProgress<T> that raises ProgressChanged on the SynchronizationContext current at construction
 * (for example a UI thread), or synchronously on the reporting thread when there was none. It also
 * carries a CancellationTokenSource whose token a worker can observe, and Cancel can be called
 * more than once.
 */
namespace MELVINIX.Common.Infrastructure;

public class ProgressReporter<T> : IProgress<T>
{
    public CancellationToken CancellationToken => _cancellationSource.Token;

    private readonly CancellationTokenSource _cancellationSource;
    private readonly SynchronizationContext _synchronizationContext;

    public event EventHandler<T> ProgressChanged;

    public ProgressReporter()
    {
        _synchronizationContext = SynchronizationContext.Current;
        _cancellationSource = new CancellationTokenSource();
    }

    public ProgressReporter(EventHandler<T> handler) : this()
    {
        ProgressChanged += handler;
    }

    public void Report(T args)
    {
        if (_synchronizationContext != null)
        {
            // Post queues the handler without waiting, so Report returns before subscribers run.
            _synchronizationContext.Post(_ => ProgressChanged?.Invoke(this, args), null);
        }
        else
        {
            ProgressChanged?.Invoke(this, args);
        }
    }

    public void Cancel()
    {
        if (!_cancellationSource.IsCancellationRequested)
        {
            _cancellationSource.Cancel();
        }
    }
}
