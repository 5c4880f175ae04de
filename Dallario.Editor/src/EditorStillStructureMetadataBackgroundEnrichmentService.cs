using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Adds structure metadata (frames and outlines) to a new still off the UI thread, then swaps the
/// enriched snapshot in through the host and persists the history.
/// </summary>
internal sealed class EditorStillStructureMetadataBackgroundEnrichmentService
{
    private readonly IEditorStillStructureMetadataBackgroundEnrichmentHost _host;
    private readonly StillCaptureSessionPersistenceService _stillCaptureSessionPersistenceService;
    private readonly string? _stillSessionDirectoryOverride;
    private readonly StillImageStructureMetadataService _stillImageStructureMetadataService = new();

    public EditorStillStructureMetadataBackgroundEnrichmentService(
        IEditorStillStructureMetadataBackgroundEnrichmentHost host,
        StillCaptureSessionPersistenceService stillCaptureSessionPersistenceService,
        string? stillSessionDirectoryOverride)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _stillCaptureSessionPersistenceService = stillCaptureSessionPersistenceService
            ?? throw new ArgumentNullException(nameof(stillCaptureSessionPersistenceService));
        _stillSessionDirectoryOverride = stillSessionDirectoryOverride;
    }

    /// <summary>
    /// A still whose structure already holds frame-outline findings is left alone, so each still is
    /// enriched and swapped once.
    /// </summary>
    public void Schedule(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.ContextMetadata?.Structure?.Sources.Any(source => string.Equals(
                source.ProviderKey,
                FrameOutlinePrototypeCaptureStructureMetadataService.ProviderKey,
                StringComparison.OrdinalIgnoreCase)) == true)
        {
            return;
        }

        _ = Task.Run(() => EnrichAsync(snapshot));
    }

    /// <summary>
    /// Failures are logged and leave the original snapshot in place. A snapshot whose enrichment
    /// added nothing is kept as it is, and one that is no longer held by the session is not swapped
    /// or persisted.
    /// </summary>
    private async Task EnrichAsync(CaptureSnapshot snapshot)
    {
        try
        {
            var enrichedContext = _stillImageStructureMetadataService.EnrichStillContext(
                snapshot.ContextMetadata,
                snapshot.Image,
                snapshot.Bounds,
                snapshot.Mode,
                snapshot.CapturedAt);
            if (enrichedContext is null || ReferenceEquals(enrichedContext, snapshot.ContextMetadata))
            {
                return;
            }

            var replacementSnapshot = new CaptureSnapshot(
                snapshot.Image,
                snapshot.Mode,
                snapshot.Bounds,
                snapshot.CapturedAt,
                enrichedContext);
            await _host.RunOnUiThreadAsync(
                () =>
                {
                    if (!_host.TryReplaceStillCapture(snapshot, replacementSnapshot, out var replacedCurrentCapture, out var persistedStillHistory))
                    {
                        return;
                    }

                    _stillCaptureSessionPersistenceService.ReplaceHistory(persistedStillHistory, _stillSessionDirectoryOverride);
                    if (replacedCurrentCapture)
                    {
                        _host.RefreshCurrentStillCaptureState(replacementSnapshot);
                    }

                    _host.RefreshCaptureHistoryStrip();
                },
                CancellationToken.None);
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(EditorStillStructureMetadataBackgroundEnrichmentService), "Enriching still structure metadata failed.", exception);
        }
    }
}
