namespace Dallario;

/// <summary>
/// Repair previews are rebuilt while the target is still being drawn; only the last request
/// within a short pause runs. Each newer request, and CancelPending, cancels the previous one, so
/// a preview already running stops at its next cancellation check.
/// </summary>
internal sealed class EditorStillRepairPreviewDebounceService
{
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(150);
    private CancellationTokenSource? _pendingSource;

    /// <summary>
    /// The continuation keeps the caller's context. A cancelled request ends quietly.
    /// </summary>
    public async Task ScheduleAsync(Func<CancellationToken, Task> work)
    {
        ArgumentNullException.ThrowIfNull(work);

        var source = new CancellationTokenSource();
        Interlocked.Exchange(ref _pendingSource, source)?.Cancel();
        try
        {
            await Task.Delay(DebounceDelay, source.Token);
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
