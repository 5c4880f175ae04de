namespace Dallario;

/// <summary>
/// Only the last request within the delay runs. Each newer request, and CancelPending, cancels the
/// previous one, including work it has already started, which stops at its next cancellation
/// check.
/// </summary>
internal abstract class EditorDebounceService
{
    private readonly TimeSpan _delay;
    private CancellationTokenSource? _pendingSource;

    protected EditorDebounceService(TimeSpan delay)
    {
        _delay = delay;
    }

    /// <summary>
    /// The continuation keeps the caller's context, so the work runs on the UI thread when it is
    /// scheduled from there. A cancelled request ends quietly.
    /// </summary>
    public async Task ScheduleAsync(Func<CancellationToken, Task> work)
    {
        ArgumentNullException.ThrowIfNull(work);

        var source = new CancellationTokenSource();
        Interlocked.Exchange(ref _pendingSource, source)?.Cancel();
        try
        {
            await Task.Delay(_delay, source.Token);
            await work(source.Token);
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested)
        {
        }
        finally
        {
            Interlocked.CompareExchange(ref _pendingSource, null, source);
        }
    }

    public void CancelPending()
    {
        Interlocked.Exchange(ref _pendingSource, null)?.Cancel();
    }
}
