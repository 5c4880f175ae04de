/*
 * Background structure metadata enrichment calls back through this host to run actions on the UI
 * thread with cancellation, swap in an enriched snapshot, and refresh state.
 */
using Dallario.Models;

namespace Dallario;

internal interface IEditorStillStructureMetadataBackgroundEnrichmentHost
{
    Task RunOnUiThreadAsync(Action action, CancellationToken cancellationToken);
    /// <summary>
    /// Returns whether the swap happened. The out values tell whether the current capture was
    /// replaced and give the resulting persisted still history.
    /// </summary>
    bool TryReplaceStillCapture(
        CaptureSnapshot originalSnapshot,
        CaptureSnapshot replacementSnapshot,
        out bool replacedCurrentCapture,
        out IReadOnlyList<CaptureSnapshot> persistedStillHistory);
    void RefreshCurrentStillCaptureState(CaptureSnapshot snapshot);
    void RefreshCaptureHistoryStrip();
}
