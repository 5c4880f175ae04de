/*
 * Runs a fixed sequence of metadata enrichers over one capture, feeding each enricher the metadata
 * returned by the one before it. The enricher list is copied once at construction with null
 * entries removed. An enricher that throws is logged and skipped, and the chain continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario.Services;

internal sealed class CaptureStructureMetadataEnrichmentPipeline : ICaptureStructureMetadataEnricher
{
    private readonly IReadOnlyList<ICaptureStructureMetadataEnricher> _enrichers;

    public CaptureStructureMetadataEnrichmentPipeline(IEnumerable<ICaptureStructureMetadataEnricher> enrichers)
    {
        ArgumentNullException.ThrowIfNull(enrichers);
        // Copying to an array fixes the order and contents even if the source sequence changes
        // later.
        _enrichers = enrichers.Where(enricher => enricher is not null).ToArray();
    }

    public CaptureContextMetadata Enrich(
        CaptureContextMetadata contextMetadata,
        BitmapSource captureImage,
        Int32Rect captureBounds,
        CaptureMode mode,
        DateTimeOffset capturedAt,
        IntPtr? activeWindowHandle = null)
    {
        var enrichedMetadata = contextMetadata;
        foreach (var enricher in _enrichers)
        {
            try
            {
                // Each enricher sees the output of all earlier ones, so their order matters; with
                // no enrichers the input comes back unchanged.
                enrichedMetadata = enricher.Enrich(
                    enrichedMetadata,
                    captureImage,
                    captureBounds,
                    mode,
                    capturedAt,
                    activeWindowHandle);
            }
            catch (Exception ex)
            {
                // A failure keeps the metadata from the previous step, so one failing enricher
                // does not discard what earlier ones added.
                RunLog.Error(
                    nameof(CaptureStructureMetadataEnrichmentPipeline),
                    $"Running capture-structure metadata enricher '{enricher.GetType().Name}' failed. Continuing with the remaining enrichers.",
                    ex);
            }
        }

        return enrichedMetadata;
    }
}
