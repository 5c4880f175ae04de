using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Adds structure metadata (frames and outlines) to a new still off the UI thread, then swaps the
/// enriched snapshot in through the host and persists the history. One run per snapshot: a newer
/// Schedule of the same snapshot cancels the older run, and Dispose cancels them all.
/// </summary>
internal sealed class EditorStillStructureMetadataBackgroundEnrichmentService : IDisposable
{
    private readonly IEditorStillStructureMetadataBackgroundEnrichmentHost _host;
    private readonly StillCaptureSessionPersistenceService _stillCaptureSessionPersistenceService;
    private readonly string? _stillSessionDirectoryOverride;
    private readonly StillImageStructureMetadataService _stillImageStructureMetadataService = new();
    private readonly Dictionary<CaptureSnapshot, CancellationTokenSource> _pendingRuns = new(ReferenceEqualityComparer.Instance);
    private readonly object _syncRoot = new();
    private bool _isDisposed;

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

    public void Schedule(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var cancellationSource = new CancellationTokenSource();
        lock (_syncRoot)
        {
            if (_isDisposed)
            {
                cancellationSource.Dispose();
                return;
            }

            if (_pendingRuns.TryGetValue(snapshot, out var previousSource))
            {
                previousSource.Cancel();
            }

            _pendingRuns[snapshot] = cancellationSource;
        }

        _ = Task.Run(() => EnrichAsync(snapshot, cancellationSource));
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            _isDisposed = true;
            foreach (var cancellationSource in _pendingRuns.Values)
            {
                cancellationSource.Cancel();
            }

            _pendingRuns.Clear();
        }
    }

    /// <summary>
    /// Failures are logged and leave the original snapshot in place; a snapshot that is no longer
    /// held by the session is not swapped or persisted.
    /// </summary>
    private async Task EnrichAsync(CaptureSnapshot snapshot, CancellationTokenSource cancellationSource)
    {
        var cancellationToken = cancellationSource.Token;
        try
        {
            var enrichedContext = _stillImageStructureMetadataService.EnrichStillContext(
                snapshot.ContextMetadata,
                snapshot.Image,
                snapshot.Bounds,
                snapshot.Mode,
                snapshot.CapturedAt);
            if (enrichedContext is null || cancellationToken.IsCancellationRequested)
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
                    if (cancellationToken.IsCancellationRequested ||
                        !_host.TryReplaceStillCapture(snapshot, replacementSnapshot, out var replacedCurrentCapture, out var persistedStillHistory))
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
                cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(EditorStillStructureMetadataBackgroundEnrichmentService), "Enriching still structure metadata failed.", exception);
        }
        finally
        {
            lock (_syncRoot)
            {
                if (_pendingRuns.TryGetValue(snapshot, out var currentSource) && ReferenceEquals(currentSource, cancellationSource))
                {
                    _pendingRuns.Remove(snapshot);
                }
            }

            cancellationSource.Dispose();
        }
    }
}
