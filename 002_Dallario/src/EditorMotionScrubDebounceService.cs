namespace Dallario;

/// <summary>
/// Scrub requests arrive on every slider move; only the last one within a short pause loads a
/// frame. Each newer request, and CancelPending, cancels the previous one, including a frame load
/// it has already started. The callback's token can always be cancelled, which is how the motion
/// controller tells debounced requests from direct ones.
/// </summary>
internal sealed class EditorMotionScrubDebounceService
{
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(40);
    private CancellationTokenSource? _pendingSource;

    /// <summary>
    /// The continuation keeps the caller's context, so the callback runs on the UI thread when it
    /// is scheduled from there. A cancelled request ends quietly.
    /// </summary>
    public async Task ScheduleAsync(int requestedIndex, Func<int, CancellationToken, Task> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);

        var source = new CancellationTokenSource();
        Interlocked.Exchange(ref _pendingSource, source)?.Cancel();
        try
        {
            await Task.Delay(DebounceDelay, source.Token);
            await callback(requestedIndex, source.Token);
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
