namespace Dallario;

/// <summary>
/// Repair previews are rebuilt while the target is still being drawn; only the last request
/// within a short pause runs, and a preview already running stops when a newer one is scheduled.
/// </summary>
internal sealed class EditorStillRepairPreviewDebounceService : EditorDebounceService
{
    public EditorStillRepairPreviewDebounceService()
        : base(TimeSpan.FromMilliseconds(150))
    {
    }
}
