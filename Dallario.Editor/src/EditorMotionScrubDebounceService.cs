namespace Dallario;

/// <summary>
/// Scrub requests arrive on every slider move; only the last one within a short pause loads a
/// frame, and a newer request cancels a frame load the previous one has already started. The
/// callback's token can always be cancelled, which is how the motion controller tells debounced
/// requests from direct ones.
/// </summary>
internal sealed class EditorMotionScrubDebounceService : EditorDebounceService
{
    public EditorMotionScrubDebounceService()
        : base(TimeSpan.FromMilliseconds(40))
    {
    }

    public Task ScheduleAsync(int requestedIndex, Func<int, CancellationToken, Task> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        return ScheduleAsync(cancellationToken => callback(requestedIndex, cancellationToken));
    }
}
