/*
 * Creates and enriches capture-context metadata for still images. An imported image first gets a
 * base context whose title comes from the display name and whose bounds cover the full pixel size.
 * That base context then goes to an injected enricher, and the enricher's result is used unless it
 * is null. The public constructor wires up a pipeline that holds one frame-outline enricher, while
 * the internal constructor accepts any enricher.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario.Services;

public sealed class StillImageStructureMetadataService
{
    private readonly ICaptureStructureMetadataEnricher _captureStructureMetadataEnricher;

    public StillImageStructureMetadataService()
        : this(new CaptureStructureMetadataEnrichmentPipeline(
            [new FrameOutlinePrototypeCaptureStructureMetadataService()]))
    {
    }

    internal StillImageStructureMetadataService(
        ICaptureStructureMetadataEnricher captureStructureMetadataEnricher)
    {
        // A null enricher is rejected here, so later calls don't check for it.
        _captureStructureMetadataEnricher = captureStructureMetadataEnricher
            ?? throw new ArgumentNullException(nameof(captureStructureMetadataEnricher));
    }

    public CaptureContextMetadata CreateImportedStillBaseContext(
        string? displayName,
        BitmapSource image)
    {
        ArgumentNullException.ThrowIfNull(image);

        var pixelBounds = new Int32Rect(0, 0, image.PixelWidth, image.PixelHeight);
        // A null, empty or whitespace display name falls back to the plain title.
        var title = string.IsNullOrWhiteSpace(displayName)
            ? "Imported image"
            : $"Imported image · {displayName}";

        return new CaptureContextMetadata(title, pixelBounds);
    }

    public CaptureContextMetadata CreateImportedStillContext(
        string? displayName,
        BitmapSource image,
        DateTimeOffset importedAt)
    {
        ArgumentNullException.ThrowIfNull(image);

        var baseContext = CreateImportedStillBaseContext(displayName, image);
        // These bounds cover the whole image, the same rectangle the base context uses.
        var pixelBounds = new Int32Rect(0, 0, image.PixelWidth, image.PixelHeight);
        // Falls back to the unenriched base context when the enricher returns null.
        return EnrichStillContext(
            baseContext,
            image,
            pixelBounds,
            CaptureMode.ImportedStill,
            importedAt)
            ?? baseContext;
    }

    /// <summary>
    /// Passes everything through to the enricher unchanged; contextMetadata may be null, and the
    /// result may be null as well.
    /// </summary>
    public CaptureContextMetadata? EnrichStillContext(
        CaptureContextMetadata? contextMetadata,
        BitmapSource image,
        Int32Rect bounds,
        CaptureMode mode,
        DateTimeOffset capturedAt)
    {
        ArgumentNullException.ThrowIfNull(image);

        return _captureStructureMetadataEnricher.Enrich(
            contextMetadata,
            image,
            bounds,
            mode,
            capturedAt);
    }
}
