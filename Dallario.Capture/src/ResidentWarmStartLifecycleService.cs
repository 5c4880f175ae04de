/*
 * Keeps at most one warm start preparation scheduled at a time and allows it to be cancelled.
 * TrySchedule starts the preparation with a new CancellationTokenSource and records both under
 * _sync. When the run ends, by any path, Cleanup clears the fields that still hold that run's
 * objects and disposes the source, after which another run can be scheduled.
 */
namespace Dallario;

public sealed class ResidentWarmStartLifecycleService
{
    private readonly object _sync = new();
    private CancellationTokenSource? _preparationCts;
    private Task? _preparationTask;

    public bool HasScheduledPreparation
    {
        get
        {
            lock (_sync)
            {
                return _preparationTask is not null;
            }
        }
    }

    public Task? CurrentPreparationTask
    {
        get
        {
            lock (_sync)
            {
                return _preparationTask;
            }
        }
    }

    public bool TrySchedule(Func<CancellationToken, Task> prepareAsync)
    {
        ArgumentNullException.ThrowIfNull(prepareAsync);

        lock (_sync)
        {
            // A run that is still scheduled causes the new request to be refused and not started.
            if (_preparationTask is not null)
            {
                return false;
            }

            var cancellationTokenSource = new CancellationTokenSource();
            // Declared before assignment so the cleanup lambda can capture this variable and read
            // the stored task later.
            Task? preparationTask = null;
            preparationTask = RunScheduledPreparationAsync(prepareAsync, cancellationTokenSource, () =>
            {
                // The cleanup runs only after the awaited preparation finishes; if prepareAsync
                // completed synchronously, the task is not yet stored, so the fields stay unset
                // below.
                Cleanup(cancellationTokenSource, preparationTask!);
            });
            // A run that already finished is not stored, which keeps its completed task and
            // disposed source out of the fields. HasScheduledPreparation therefore stays false,
            // yet true is still returned.
            if (preparationTask.IsCompleted)
            {
                return true;
            }

            _preparationCts = cancellationTokenSource;
            _preparationTask = preparationTask;
            return true;
        }
    }

    public void Cancel()
    {
        CancellationTokenSource? cancellationTokenSource;
        lock (_sync)
        {
            // Only the reference is read under the lock. Cancel is called outside it, so
            // cancellation callbacks never run while _sync is held.
            cancellationTokenSource = _preparationCts;
        }

        if (cancellationTokenSource is null)
        {
            return;
        }

        // Cleanup may dispose the source between the read above and this call, and any exception
        // thrown by Cancel is ignored.
        try
        {
            cancellationTokenSource.Cancel();
        }
        catch
        {
        }
    }

    private void Cleanup(CancellationTokenSource cancellationTokenSource, Task preparationTask)
    {
        lock (_sync)
        {
            // The identity checks mean a cleanup clears only the entries belonging to its own run.
            if (ReferenceEquals(_preparationCts, cancellationTokenSource))
            {
                _preparationCts = null;
            }

            if (ReferenceEquals(_preparationTask, preparationTask))
            {
                _preparationTask = null;
            }
        }

        cancellationTokenSource.Dispose();
    }

    private static async Task RunScheduledPreparationAsync(
        Func<CancellationToken, Task> prepareAsync,
        CancellationTokenSource cancellationTokenSource,
        Action cleanup)
    {
        try
        {
            // The finally block runs cleanup even when preparation throws or is cancelled, and the
            // exception still surfaces through the returned task.
            await prepareAsync(cancellationTokenSource.Token).ConfigureAwait(true);
        }
        finally
        {
            cleanup();
        }
    }
}
