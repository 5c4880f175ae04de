/*
 * Adds pixel-vision frames and outlines to a capture's structure metadata. Enrich checks the image
 * and bounds, asks a frame extractor for candidate frames (passing it the existing structure),
 * then asks an outline extractor for outlines of those frames. It returns a copy of the context
 * whose structure holds the old sources, frames and outlines plus one new source entry and the new
 * items, all linked by a timestamp-based source id; if no frames come back, the context is
 * returned unchanged. The static helpers do pixel analysis: a grayscale buffer, detection scopes,
 * Otsu thresholding with a foreground polarity test, and projection-profile segmenting for
 * headers, text blocks and flat colour regions. Further helpers test overlap and containment
 * before a frame is accepted.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Besides the two extractor fields the class has no instance state; every helper is static and
/// works only on its arguments.
/// </summary>
internal sealed class FrameOutlinePrototypeCaptureStructureMetadataService : ICaptureStructureMetadataEnricher
{
    /// <summary>
    /// Written as the provider key of the source entry that Enrich appends.
    /// </summary>
    internal const string ProviderKey = "frame-outline-pipeline-prototype";
    private const string ProviderLabel = "Frame Outline Pipeline Prototype";
    private const string ProvenanceKind = "pixel-vision";
    /// <summary>
    /// Only top-level frames whose source carries this provider key, matched ignoring case, become
    /// header-capable scopes in ResolveScopes.
    /// </summary>
    private const string WindowsHwndTreeProviderKey = "windows-hwnd-tree";
    private const int MaxFrames = 24;
    /// <summary>
    /// Caps how many uniform regions DetectUniformRegions returns for one scope, after sorting by
    /// confidence.
    /// </summary>
    private const int MaxUniformRegionCandidatesPerScope = 6;
    /// <summary>
    /// Also used as a height and pixel-count floor: TryDetectHeaderFrame needs a scope at least 48
    /// px tall, TryCreateBodyFrame a body at least 48 px tall, and EnumerateDominantColorBins at
    /// least 48 pixels per kept bin.
    /// </summary>
    private const int MinTextBlockWidth = 48;
    private const int MinTextBlockHeight = 14;
    private const int MaxDominantColorBins = 8;
    /// <summary>
    /// Each 8-bit channel is divided by 12, giving bin indices 0 to 21, since 255 / 12 = 21.
    /// </summary>
    private const int ColorQuantizationStep = 12;
    /// <summary>
    /// Per-channel distance allowed between a pixel and a bin's base value; it is larger than the
    /// step of 12, so a pixel matches its own bin and can also match levels just outside it.
    /// </summary>
    private const int ColorMatchTolerance = 14;
    /// <summary>
    /// Enrich calls the frame extractor first and the outline extractor only on the frames that
    /// extractor returns.
    /// </summary>
    private readonly FrameOutlinePrototypeVisualFrameExtractionService _visualFrameExtractor = new();
    private readonly FrameOutlinePrototypeVisualOutlineExtractionService _visualOutlineExtractor = new();

    public CaptureContextMetadata Enrich(
        CaptureContextMetadata contextMetadata,
        System.Windows.Media.Imaging.BitmapSource captureImage,
        System.Windows.Int32Rect captureBounds,
        CaptureMode mode,
        DateTimeOffset capturedAt,
        nint? activeWindowHandle = null)
    {
        _ = activeWindowHandle;
        // Any missing or empty input returns the context as passed in, with no source entry added.
        if (contextMetadata is null ||
            captureImage is null ||
            captureBounds.Width <= 0 ||
            captureBounds.Height <= 0 ||
            captureImage.PixelWidth <= 0 ||
            captureImage.PixelHeight <= 0)
        {
            return contextMetadata!;
        }

        var structure = contextMetadata.Structure;
        // Invariant culture keeps the id independent of the thread's culture; the id resolves only
        // to the millisecond, so two enrichments of captures with the same timestamp produce the
        // same source id.
        var sourceId = string.Create(CultureInfo.InvariantCulture, $"source-vision-{capturedAt.UtcDateTime:yyyyMMddHHmmssfff}");
        // The existing structure, which may be null, is handed to the extractor along with the
        // image.
        var visualExtraction = _visualFrameExtractor.Extract(captureImage, structure);
        // With no frames there is nothing for outlines to attach to, so neither a source entry nor
        // outlines are added.
        if (visualExtraction.Frames.Count == 0)
        {
            return contextMetadata;
        }

        var visualOutlines = _visualOutlineExtractor.Extract(captureImage, visualExtraction.Frames);

        // ToList copies each existing collection, so the Add and AddRange calls below leave the
        // incoming structure untouched; a null structure starts from empty lists.
        var mergedSources = structure?.Sources.ToList() ?? [];
        var mergedFrames = structure?.Frames.ToList() ?? [];
        var mergedOutlines = structure?.Outlines.ToList() ?? [];
        // Each candidate keeps its own id, parent and depth; the shared sourceId links it to the
        // entry added below, and its tags are always "vision" plus its kind.
        var renderedFrames = visualExtraction.Frames
            .Select(candidate => CreateFrame(candidate.FrameId, sourceId, candidate.Bounds, candidate.Kind, candidate.Confidence, candidate.Label, candidate.ParentFrameId, candidate.Depth, ["vision", candidate.Kind], candidate.Attributes))
            .ToArray();
        // Outlines carry the frame id chosen by the outline extractor and the same sourceId as the
        // frames.
        var renderedOutlines = visualOutlines.Outlines
            .Select(candidate => new CaptureOutlineMetadata(
                candidate.OutlineId,
                sourceId: sourceId,
                bounds: candidate.Bounds,
                points: candidate.Points,
                frameId: candidate.FrameId,
                kind: candidate.Kind,
                confidence: candidate.Confidence))
            .ToArray();
        // Grouping ignores case, so "Header" and "header" count together; the dictionary lookups
        // below use the same comparer.
        var frameCountsByKind = visualExtraction.Frames
            .GroupBy(frame => frame.Kind, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

        // Capabilities list "outline" only when at least one outline was produced. Each per-kind
        // count falls back to "0" when that kind is absent: 3 header frames and no buttons give
        // headerFrameCount "3" and buttonFrameCount "0". The grouped-layout and uniform-region
        // totals use exact, case-sensitive pattern matches on the kind rather than the
        // case-insensitive dictionary.
        mergedSources.Add(new CaptureStructureSourceMetadata(
            sourceId,
            ProviderKey,
            ProviderLabel,
            ProvenanceKind,
            capturedAt,
            "Hidden post-capture detector-seeded and image-guided frames selected through the migrated generic frame-outline prototype refinement path.",
            "prototype-migrated-v4",
            renderedOutlines.Length == 0 ? ["frame"] : ["frame", "outline"],
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["captureMode"] = mode.ToString(),
                ["selectionProfile"] = visualExtraction.SelectionProfileKey,
                ["coordinateSpace"] = "capture-local",
                ["frameCount"] = renderedFrames.Length.ToString(CultureInfo.InvariantCulture),
                ["outlineCount"] = renderedOutlines.Length.ToString(CultureInfo.InvariantCulture),
                ["outlineEligibleFrameCount"] = visualOutlines.EligibleFrameCount.ToString(CultureInfo.InvariantCulture),
                ["candidateCount"] = visualExtraction.CandidateCount.ToString(CultureInfo.InvariantCulture),
                ["headerFrameCount"] = frameCountsByKind.TryGetValue("header", out var headerFrameCount) ? headerFrameCount.ToString(CultureInfo.InvariantCulture) : "0",
                ["dialogBodyFrameCount"] = frameCountsByKind.TryGetValue("dialog-body", out var dialogBodyFrameCount) ? dialogBodyFrameCount.ToString(CultureInfo.InvariantCulture) : "0",
                ["textBlockFrameCount"] = frameCountsByKind.TryGetValue("text-block", out var textBlockFrameCount) ? textBlockFrameCount.ToString(CultureInfo.InvariantCulture) : "0",
                ["elementFrameCount"] = frameCountsByKind.TryGetValue("element", out var elementFrameCount) ? elementFrameCount.ToString(CultureInfo.InvariantCulture) : "0",
                ["personFrameCount"] = frameCountsByKind.TryGetValue("person", out var personFrameCount) ? personFrameCount.ToString(CultureInfo.InvariantCulture) : "0",
                ["buttonFrameCount"] = frameCountsByKind.TryGetValue("button", out var buttonFrameCount) ? buttonFrameCount.ToString(CultureInfo.InvariantCulture) : "0",
                ["imageBlockFrameCount"] = frameCountsByKind.TryGetValue("image-block", out var imageBlockFrameCount) ? imageBlockFrameCount.ToString(CultureInfo.InvariantCulture) : "0",
                ["groupedLayoutFrameCount"] = visualExtraction.Frames.Count(frame => frame.Kind is "row-region" or "column-region" or "panel-region").ToString(CultureInfo.InvariantCulture),
                ["uniformRegionFrameCount"] = visualExtraction.Frames.Count(frame => frame.Kind is "sidebar" or "toolbar" or "card" or "panel").ToString(CultureInfo.InvariantCulture),
                ["imageWidth"] = captureImage.PixelWidth.ToString(CultureInfo.InvariantCulture),
                ["imageHeight"] = captureImage.PixelHeight.ToString(CultureInfo.InvariantCulture),
            }));
        // New frames and outlines go after the existing ones, so items from earlier providers keep
        // their positions.
        mergedFrames.AddRange(renderedFrames);
        mergedOutlines.AddRange(renderedOutlines);

        // The with expression copies the context and replaces only Structure; the caller's context
        // object keeps its old structure.
        return contextMetadata with
        {
            Structure = new CaptureStructureMetadata(
                mergedSources,
                mergedFrames,
                mergedOutlines),
        };
    }

    /// <summary>
    /// Both accepted formats store four bytes per pixel in blue, green, red, alpha order, the
    /// layout CreateImageBuffer reads; any other format is converted to Bgra32.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource EnsureBgra32(System.Windows.Media.Imaging.BitmapSource source)
    {
        if (source.Format == System.Windows.Media.PixelFormats.Bgra32 ||
            source.Format == System.Windows.Media.PixelFormats.Pbgra32)
        {
            return source;
        }

        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap();
        converted.BeginInit();
        converted.Source = source;
        converted.DestinationFormat = System.Windows.Media.PixelFormats.Bgra32;
        converted.EndInit();
        // Freezing makes the converted bitmap immutable, which WPF requires before a bitmap can be
        // used from a thread other than the one that created it.
        converted.Freeze();
        return converted;
    }

    /// <summary>
    /// Builds both the raw BGRA bytes and a one-byte-per-pixel luminance copy. The stride assumes 4
    /// bytes per pixel, so the image must already be in a 32-bit layout such as the output of
    /// EnsureBgra32.
    /// </summary>
    private static ImageBuffer CreateImageBuffer(System.Windows.Media.Imaging.BitmapSource image)
    {
        var stride = image.PixelWidth * 4;
        var pixels = new byte[image.PixelHeight * stride];
        image.CopyPixels(pixels, stride, 0);

        // The grayscale array has no row padding: pixel (x, y) sits at y * width + x, while the
        // colour array uses y * stride + x * 4.
        var grayscale = new byte[image.PixelWidth * image.PixelHeight];
        for (var y = 0; y < image.PixelHeight; y++)
        {
            var rowOffset = y * stride;
            var grayOffset = y * image.PixelWidth;
            for (var x = 0; x < image.PixelWidth; x++)
            {
                var pixelOffset = rowOffset + (x * 4);
                var blue = pixels[pixelOffset];
                var green = pixels[pixelOffset + 1];
                var red = pixels[pixelOffset + 2];
                // The weights 0.299, 0.587 and 0.114 are the BT.601 luma weights; they sum to 1,
                // so white stays 255, and pure red gives round(76.245) = 76.
                grayscale[grayOffset + x] = (byte)Math.Clamp((int)Math.Round((red * 0.299) + (green * 0.587) + (blue * 0.114)), 0, 255);
            }
        }

        return new ImageBuffer(image.PixelWidth, image.PixelHeight, stride, pixels, grayscale);
    }

    /// <summary>
    /// Builds the list of regions to analyse: up to four large top-level window frames, then the
    /// whole image, which is always added last.
    /// </summary>
    private static IReadOnlyList<DetectionScope> ResolveScopes(CaptureStructureMetadata? structure, int imageWidth, int imageHeight)
    {
        var scopes = new List<DetectionScope>();
        if (structure is not null)
        {
            // ToDictionary throws if two sources share an id, so source ids must be unique within
            // the structure.
            var sourcesById = structure.Sources.ToDictionary(source => source.SourceId, StringComparer.Ordinal);
            // Only depth-0 frames wider than 80 px and taller than 48 px from the window-tree
            // provider qualify; a frame whose Depth is null fails the == 0 test. The four largest
            // by area are kept.
            foreach (var frame in structure.Frames
                .Where(frame =>
                    frame.Depth == 0 &&
                    frame.Bounds.Width > 80 &&
                    frame.Bounds.Height > 48 &&
                    sourcesById.TryGetValue(frame.SourceId, out var source) &&
                    string.Equals(source.ProviderKey, WindowsHwndTreeProviderKey, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(frame => frame.Bounds.Width * frame.Bounds.Height)
                .Take(4)
                .ToArray())
            {
                // Window scopes allow header detection and carry the frame's id and depth as their
                // parent.
                scopes.Add(new DetectionScope(
                    Bounds: frame.Bounds,
                    ParentFrameId: frame.FrameId,
                    ParentDepth: frame.Depth ?? 0,
                    ScopeKind: "hwnd-root",
                    TryCreateHeader: true));
            }
        }

        // The whole-image scope has no parent, depth -1, and never tries a header.
        scopes.Add(new DetectionScope(
            Bounds: new System.Windows.Int32Rect(0, 0, imageWidth, imageHeight),
            ParentFrameId: null,
            ParentDepth: -1,
            ScopeKind: "image",
            TryCreateHeader: false));
        return scopes;
    }

    /// <summary>
    /// Looks for a header band at the top of a scope: it binarises a strip of the top rows with an
    /// Otsu threshold, finds the rows holding enough foreground, and returns a full-width rectangle
    /// from the scope top down to just below that content.
    /// </summary>
    private static bool TryDetectHeaderFrame(byte[] grayscale, int imageWidth, int imageHeight, System.Windows.Int32Rect scope, out System.Windows.Int32Rect headerBounds)
    {
        headerBounds = System.Windows.Int32Rect.Empty;
        // Scopes narrower than 120 px or shorter than 48 px are rejected.
        if (scope.Width < 120 || scope.Height < MinTextBlockWidth)
        {
            return false;
        }

        // The strip is 18% of the scope height clamped to 18..72 px and never runs past the image
        // bottom: a 200 px scope gives 36 px, a 600 px scope gives 108, clamped to 72.
        var candidateHeight = Math.Min(
            Math.Clamp((int)Math.Round(scope.Height * 0.18), 18, 72),
            imageHeight - scope.Y);
        if (candidateHeight < 12)
        {
            return false;
        }

        // Threshold and polarity come from the strip alone, so the header's contrast is judged
        // independently of the rest of the scope.
        var threshold = ComputeOtsuThreshold(grayscale, imageWidth, scope.X, scope.Y, scope.Width, candidateHeight);
        if (!TryResolveForegroundPolarity(grayscale, imageWidth, scope.X, scope.Y, scope.Width, candidateHeight, threshold, out var darkOnLight))
        {
            return false;
        }

        var firstForeground = -1;
        var lastForeground = -1;
        // A row counts as content when its foreground reaches 2% of the scope width and at least 8
        // pixels: a 1000 px wide scope needs 20.
        var minimumForegroundPixelsPerRow = Math.Max(8, (int)Math.Round(scope.Width * 0.02));
        var consecutiveGapRows = 0;
        var maximumConsecutiveGapRows = 2;

        // Blank rows before any content are skipped; once content has started, more than two blank
        // rows in a row end the scan, so content after a gap of three or more rows is ignored.
        for (var row = 0; row < candidateHeight; row++)
        {
            var rowForeground = 0;
            for (var column = 0; column < scope.Width; column++)
            {
                var luminance = grayscale[((scope.Y + row) * imageWidth) + scope.X + column];
                if (IsForeground(luminance, threshold, darkOnLight))
                {
                    rowForeground++;
                }
            }

            if (rowForeground >= minimumForegroundPixelsPerRow)
            {
                if (firstForeground < 0)
                {
                    firstForeground = row;
                }

                lastForeground = row;
                consecutiveGapRows = 0;
                continue;
            }

            if (firstForeground >= 0)
            {
                consecutiveGapRows++;
                if (consecutiveGapRows > maximumConsecutiveGapRows)
                {
                    break;
                }
            }
        }

        // No content row in the strip means no header.
        if (firstForeground < 0 || lastForeground < firstForeground)
        {
            return false;
        }

        // Adds 10 px of padding below the content and keeps the header height between 16 px and
        // the candidate height. For example, content rows 4..20 give 20 + 10 = 30 px. The header
        // always starts at the top of the scope, not at the first content row.
        var contentHeight = Math.Clamp(lastForeground + 10, 16, candidateHeight);
        if (contentHeight < 16)
        {
            return false;
        }

        headerBounds = new System.Windows.Int32Rect(scope.X, scope.Y, scope.Width, contentHeight);
        return true;
    }

    /// <summary>
    /// Fills the part of the scope below the header. Example: scope Y = 100, height 500 and a 40 px
    /// header at Y = 100 give a body from Y = 140 with height 460. A header reaching the scope
    /// bottom leaves zero height and fails the 48 px minimum.
    /// </summary>
    private static bool TryCreateBodyFrame(System.Windows.Int32Rect scopeBounds, System.Windows.Int32Rect headerBounds, out System.Windows.Int32Rect bodyBounds)
    {
        bodyBounds = System.Windows.Int32Rect.Empty;
        var bodyTop = Math.Min(scopeBounds.Y + scopeBounds.Height, headerBounds.Y + headerBounds.Height);
        var bodyHeight = (scopeBounds.Y + scopeBounds.Height) - bodyTop;
        if (scopeBounds.Width < 120 || bodyHeight < MinTextBlockWidth)
        {
            return false;
        }

        bodyBounds = new System.Windows.Int32Rect(scopeBounds.X, bodyTop, scopeBounds.Width, bodyHeight);
        return true;
    }

    /// <summary>
    /// Gathers text-block candidates from both polarity passes, plus one bounding-box candidate for
    /// scopes other than the image, and keeps the most confident: ten for the image scope, six
    /// otherwise.
    /// </summary>
    private static IReadOnlyList<DetectedTextBlock> DetectTextBlocks(ImageBuffer buffer, DetectionScope scope)
    {
        // A scope smaller than one minimum block, 48 x 14 px, cannot hold a block.
        if (scope.Bounds.Width < MinTextBlockWidth || scope.Bounds.Height < MinTextBlockHeight)
        {
            return [];
        }

        var detections = new List<DetectedTextBlock>();
        // Each call looks for foreground of the polarity passed in, so the two passes can find
        // different blocks, each labelled with the polarity that produced it.
        var darkOnLight = DetectTextBlocksForPolarity(
            buffer.Grayscale,
            buffer.Width,
            buffer.Height,
            scope,
            polarity: "dark-on-light");
        var lightOnDark = DetectTextBlocksForPolarity(
            buffer.Grayscale,
            buffer.Width,
            buffer.Height,
            scope,
            polarity: "light-on-dark");
        detections.AddRange(darkOnLight);
        detections.AddRange(lightOnDark);
        if (!scope.IsImageScope && TryDetectForegroundTextBlock(
            buffer.Grayscale,
            buffer.Width,
            buffer.Height,
            scope,
            out var foregroundBlock))
        {
            detections.Add(foregroundBlock);
        }

        // Candidates from different passes are not merged, so overlapping rectangles around the
        // same text can all survive the cut.
        return detections
            .OrderByDescending(block => block.Confidence)
            .Take(scope.ScopeKind == "image" ? 10 : 6)
            .ToArray();
    }

    /// <summary>
    /// Finds text-like blocks with projection profiles: per-row foreground counts split the scope
    /// into horizontal bands, then per-column counts inside each band split it into blocks.
    /// </summary>
    private static IReadOnlyList<DetectedTextBlock> DetectTextBlocksForPolarity(
        byte[] grayscale,
        int imageWidth,
        int imageHeight,
        DetectionScope scope,
        string polarity)
    {
        var scopeBounds = scope.Bounds;
        // Threshold and polarity test run over the whole scope; the resolved polarity only gates
        // the pass, and foreground then follows the polarity argument, so the light-on-dark pass
        // still runs on a dark-on-light scope.
        var threshold = ComputeOtsuThreshold(grayscale, imageWidth, scopeBounds.X, scopeBounds.Y, scopeBounds.Width, scopeBounds.Height);
        if (!TryResolveForegroundPolarity(grayscale, imageWidth, scopeBounds.X, scopeBounds.Y, scopeBounds.Width, scopeBounds.Height, threshold, out _))
        {
            return [];
        }

        var darkOnLight = string.Equals(polarity, "dark-on-light", StringComparison.Ordinal);
        var rowCounts = new int[scopeBounds.Height];
        for (var y = 0; y < scopeBounds.Height; y++)
        {
            var count = 0;
            var rowOffset = (scopeBounds.Y + y) * imageWidth;
            for (var x = 0; x < scopeBounds.Width; x++)
            {
                var luminance = grayscale[rowOffset + scopeBounds.X + x];
                if (IsForeground(luminance, threshold, darkOnLight))
                {
                    count++;
                }
            }

            rowCounts[y] = count;
        }

        // A row needs 2% of the scope width in foreground (at least 3 pixels); gaps of up to 3
        // rows are bridged and bands shorter than 8 rows dropped.
        var rowSegments = BuildSegments(rowCounts, minimumCount: Math.Max(3, (int)Math.Round(scopeBounds.Width * 0.02)), maxGap: 3, minLength: 8);
        if (rowSegments.Count == 0)
        {
            return [];
        }

        var detections = new List<DetectedTextBlock>();
        foreach (var rowSegment in rowSegments)
        {
            var segmentHeight = rowSegment.Length;
            // Bands taller than 140 px, or 40% of the scope height if that is larger, are skipped.
            if (segmentHeight < 8 || segmentHeight > Math.Max(140, (int)Math.Round(scopeBounds.Height * 0.4)))
            {
                continue;
            }

            var columnCounts = new int[scopeBounds.Width];
            for (var x = 0; x < scopeBounds.Width; x++)
            {
                var count = 0;
                for (var y = rowSegment.Start; y <= rowSegment.End; y++)
                {
                    var luminance = grayscale[((scopeBounds.Y + y) * imageWidth) + scopeBounds.X + x];
                    if (IsForeground(luminance, threshold, darkOnLight))
                    {
                        count++;
                    }
                }

                columnCounts[x] = count;
            }

            // A column needs foreground in 18% of the band's rows (at least 2). The bridged gap
            // scales with width, 800 px giving 10 and clamped to 3..14, which joins gaps between
            // words; blocks narrower than 18 px are dropped.
            var columnSegments = BuildSegments(columnCounts, minimumCount: Math.Max(2, (int)Math.Round(segmentHeight * 0.18)), maxGap: Math.Clamp(scopeBounds.Width / 80, 3, 14), minLength: 18);
            if (columnSegments.Count == 0)
            {
                continue;
            }

            foreach (var columnSegment in columnSegments)
            {
                var width = columnSegment.Length;
                var height = segmentHeight;
                if (width < MinTextBlockWidth || height < MinTextBlockHeight)
                {
                    continue;
                }

                var widthRatio = width / (float)scopeBounds.Width;
                var heightRatio = height / (float)scopeBounds.Height;
                var aspectRatio = width / (float)Math.Max(1, height);
                // Shape gates relative to the scope: at least 12% of its width, 3.5% to 32% of its
                // height, and at least 1.2 times wider than tall.
                if (widthRatio < 0.12f || heightRatio < 0.035f || heightRatio > 0.32f || aspectRatio < 1.2f)
                {
                    continue;
                }

                // Padding of 4 px on each side is clipped at the scope edges.
                var inflated = InflateWithinScope(
                    scopeBounds,
                    new System.Windows.Int32Rect(scopeBounds.X + columnSegment.Start, scopeBounds.Y + rowSegment.Start, width, height),
                    4,
                    4);
                var fillRatio = ComputeFillRatio(columnCounts, rowCounts, columnSegment, rowSegment);
                // Example: a 600 x 20 block in a 1000 px wide scope with fill 0.4 scores 0.45 +
                // 0.18 + 0.10 + min(0.12, 0.6) = 0.85; the cap is 0.96.
                var confidence = Math.Min(
                    0.96,
                    0.45 +
                    (widthRatio * 0.30) +
                    (fillRatio * 0.25) +
                    Math.Min(0.12, aspectRatio * 0.02));

                detections.Add(new DetectedTextBlock(
                    inflated,
                    confidence,
                    polarity));
            }
        }

        return detections;
    }

    /// <summary>
    /// Returns one block bounding every foreground pixel in the scope, using the polarity the scope
    /// itself resolves to, so scattered foreground produces one large box.
    /// </summary>
    private static bool TryDetectForegroundTextBlock(
        byte[] grayscale,
        int imageWidth,
        int imageHeight,
        DetectionScope scope,
        out DetectedTextBlock textBlock)
    {
        textBlock = null!;
        var scopeBounds = scope.Bounds;
        var threshold = ComputeOtsuThreshold(grayscale, imageWidth, scopeBounds.X, scopeBounds.Y, scopeBounds.Width, scopeBounds.Height);
        if (!TryResolveForegroundPolarity(grayscale, imageWidth, scopeBounds.X, scopeBounds.Y, scopeBounds.Width, scopeBounds.Height, threshold, out var darkOnLight))
        {
            return false;
        }

        var minColumn = int.MaxValue;
        var minRow = int.MaxValue;
        var maxColumn = int.MinValue;
        var maxRow = int.MinValue;
        var foregroundPixels = 0;

        for (var y = 0; y < scopeBounds.Height; y++)
        {
            var rowOffset = (scopeBounds.Y + y) * imageWidth;
            for (var x = 0; x < scopeBounds.Width; x++)
            {
                var luminance = grayscale[rowOffset + scopeBounds.X + x];
                if (!IsForeground(luminance, threshold, darkOnLight))
                {
                    continue;
                }

                foregroundPixels++;
                minColumn = Math.Min(minColumn, x);
                minRow = Math.Min(minRow, y);
                maxColumn = Math.Max(maxColumn, x);
                maxRow = Math.Max(maxRow, y);
            }
        }

        // At least 64 foreground pixels are needed.
        if (foregroundPixels < 64 ||
            minColumn > maxColumn ||
            minRow > maxRow)
        {
            return false;
        }

        var rect = new System.Windows.Int32Rect(
            scopeBounds.X + minColumn,
            scopeBounds.Y + minRow,
            (maxColumn - minColumn) + 1,
            (maxRow - minRow) + 1);
        var widthRatio = rect.Width / (float)scopeBounds.Width;
        var heightRatio = rect.Height / (float)scopeBounds.Height;
        var aspectRatio = rect.Width / (float)Math.Max(1, rect.Height);
        var fillRatio = foregroundPixels / (float)Math.Max(1, (rect.Width * rect.Height));

        // The box must span 16% of the scope width and 8% to 92% of its height, be no taller than
        // 2.5 times its width, and be at least 8% foreground.
        if (widthRatio < 0.16f ||
            heightRatio < 0.08f ||
            heightRatio > 0.92f ||
            aspectRatio < 0.4f ||
            fillRatio < 0.08f)
        {
            return false;
        }

        var inflated = InflateWithinScope(scopeBounds, rect, 4, 4);
        // Example: width ratio 0.5, height ratio 0.3 and fill 0.2 give 0.55 + 0.09 + 0.054 + 0.036
        // = 0.73; the cap is 0.92.
        var confidence = Math.Min(
            0.92,
            0.55 + (widthRatio * 0.18) + Math.Min(0.14, heightRatio * 0.18) + Math.Min(0.12, fillRatio * 0.18));
        textBlock = new DetectedTextBlock(inflated, confidence, darkOnLight ? "dark-on-light" : "light-on-dark");
        return true;
    }

    /// <summary>
    /// Finds flat-coloured rectangles: for each dominant colour it builds a match mask, projects it
    /// onto rows and columns, and tests every crossing of a row band with a column band as a
    /// candidate region.
    /// </summary>
    private static IReadOnlyList<DetectedUniformRegion> DetectUniformRegions(
        ImageBuffer buffer,
        DetectionScope scope,
        System.Windows.Int32Rect? headerBounds)
    {
        var scopeBounds = scope.Bounds;
        // Scopes under 64 x 36 px are skipped.
        if (scopeBounds.Width < 64 || scopeBounds.Height < 36)
        {
            return [];
        }

        var candidates = new List<DetectedUniformRegion>();
        foreach (var colorBin in EnumerateDominantColorBins(buffer, scopeBounds, MaxDominantColorBins))
        {
            var mask = BuildColorMask(buffer, scopeBounds, colorBin);
            // A colour needs 1.5% of the scope's pixels, and at least 64: a 400 x 300 scope needs
            // 1800 matches.
            if (mask.MatchCount < Math.Max(64, (int)Math.Round(scopeBounds.Width * scopeBounds.Height * 0.015)))
            {
                continue;
            }

            // Rows and columns need matches in 12% of the scope's opposite dimension (at least 6);
            // gaps up to 6 are bridged and bands under 10 dropped.
            var rowSegments = BuildSegments(
                mask.RowCounts,
                minimumCount: Math.Max(6, (int)Math.Round(scopeBounds.Width * 0.12)),
                maxGap: 6,
                minLength: 10);
            var columnSegments = BuildSegments(
                mask.ColumnCounts,
                minimumCount: Math.Max(6, (int)Math.Round(scopeBounds.Height * 0.12)),
                maxGap: 6,
                minLength: 10);

            if (rowSegments.Count == 0 || columnSegments.Count == 0)
            {
                continue;
            }

            // Every row band is crossed with every column band, so 2 row bands and 3 column bands
            // give 6 rectangles, some covering mostly unmatched pixels; the mask fill test in
            // TryClassifyUniformRegion rejects those.
            foreach (var rowSegment in rowSegments)
            {
                foreach (var columnSegment in columnSegments)
                {
                    var regionRect = new System.Windows.Int32Rect(
                        columnSegment.Start,
                        rowSegment.Start,
                        columnSegment.Length,
                        rowSegment.Length);
                    var absoluteRect = new System.Windows.Int32Rect(
                        scopeBounds.X + regionRect.X,
                        scopeBounds.Y + regionRect.Y,
                        regionRect.Width,
                        regionRect.Height);
                    if (!TryClassifyUniformRegion(
                        buffer,
                        scope,
                        absoluteRect,
                        mask.Mask,
                        scopeBounds.Width,
                        regionRect,
                        headerBounds,
                        out var region))
                    {
                        continue;
                    }

                    candidates.Add(region);
                }
            }
        }

        // OrderByDescending is a stable sort, so equal confidences keep discovery order: more
        // frequent colours first, then by row band, then by column band.
        return candidates
            .OrderByDescending(region => region.Confidence)
            .Take(MaxUniformRegionCandidatesPerScope)
            .ToArray();
    }

    /// <summary>
    /// Filters a candidate rectangle by size, colour fill and contrast with its surroundings, then
    /// names it by where it sits in the scope. absoluteRect is in image coordinates; localRect is
    /// the same rectangle in mask coordinates.
    /// </summary>
    private static bool TryClassifyUniformRegion(
        ImageBuffer buffer,
        DetectionScope scope,
        System.Windows.Int32Rect absoluteRect,
        byte[] mask,
        int maskWidth,
        System.Windows.Int32Rect localRect,
        System.Windows.Int32Rect? headerBounds,
        out DetectedUniformRegion region)
    {
        region = null!;

        var scopeBounds = scope.Bounds;
        var widthRatio = absoluteRect.Width / (float)scopeBounds.Width;
        var heightRatio = absoluteRect.Height / (float)scopeBounds.Height;
        var areaRatio = (absoluteRect.Width * absoluteRect.Height) / (float)Math.Max(1, scopeBounds.Width * scopeBounds.Height);
        // Width at least 14% and height at least 10% of the scope; area between 3.5% and 72%.
        if (widthRatio < 0.14f || heightRatio < 0.1f || areaRatio < 0.035f || areaRatio > 0.72f)
        {
            return false;
        }

        var maskFill = ComputeMaskFillRatio(mask, maskWidth, localRect);
        // At least 64% of the rectangle must match the colour.
        if (maskFill < 0.64f)
        {
            return false;
        }

        var contrast = ComputeInnerOuterContrast(buffer.Grayscale, buffer.Width, absoluteRect);
        // Mean luminance must differ from the surrounding 8 px ring by at least 10 levels.
        if (contrast < 10f)
        {
            return false;
        }

        var relativeLeft = absoluteRect.X - scopeBounds.X;
        var relativeTop = absoluteRect.Y - scopeBounds.Y;
        // An edge counts as touched within 4 px of the scope border.
        var touchesLeft = relativeLeft <= 4;
        var touchesTop = relativeTop <= 4;
        var touchesRight = relativeLeft + absoluteRect.Width >= scopeBounds.Width - 4;
        var touchesBottom = relativeTop + absoluteRect.Height >= scopeBounds.Height - 4;
        var touchedEdges = (touchesLeft ? 1 : 0) + (touchesTop ? 1 : 0) + (touchesRight ? 1 : 0) + (touchesBottom ? 1 : 0);

        string kind;
        string label;
        // Tests run in order and the first match wins: sidebar, toolbar, card, else panel. A
        // rectangle on the left edge, 30% wide and 80% tall, is a sidebar even if it also touches
        // the top.
        if ((touchesLeft || touchesRight) && widthRatio <= 0.36f && heightRatio >= 0.5f)
        {
            kind = "sidebar";
            label = "Sidebar";
        }
        else if (touchesTop && widthRatio >= 0.45f && heightRatio <= 0.22f)
        {
            kind = "toolbar";
            label = "Toolbar";
        }
        else if (touchedEdges == 0 &&
                 widthRatio >= 0.18f &&
                 widthRatio <= 0.80f &&
                 heightRatio >= 0.12f &&
                 heightRatio <= 0.72f &&
                 areaRatio <= 0.55f)
        {
            kind = "card";
            label = "Card";
        }
        else
        {
            kind = "panel";
            label = "Panel";
        }

        // Only the vertical position is tested: any rectangle whose top lies above the header
        // bottom counts, wherever it sits horizontally. Such rectangles are dropped when they are
        // cards or panels; sidebars and toolbars are kept.
        var intersectsHeader = headerBounds is not null &&
            absoluteRect.Y < headerBounds.Value.Y + headerBounds.Value.Height;
        if (intersectsHeader && kind is "panel" or "card")
        {
            return false;
        }

        // Given the gates above, the terms add up to at least 0.50 + 0.102 + 0.167 + 0.12 + 0.10,
        // about 0.99, so each region reaching this point gets the 0.94 cap.
        var confidence = Math.Min(
            0.94,
            0.50 +
            Math.Min(0.16, maskFill * 0.16) +
            Math.Min(0.18, contrast / 60f) +
            Math.Min(0.12, widthRatio) +
            Math.Min(0.12, heightRatio) +
            (kind == "sidebar" ? 0.06 : 0));

        // Fill is written with three decimals and contrast with one, in invariant culture.
        region = new DetectedUniformRegion(
            absoluteRect,
            kind,
            label,
            confidence,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["fillRatio"] = maskFill.ToString("0.000", CultureInfo.InvariantCulture),
                ["contrast"] = contrast.ToString("0.0", CultureInfo.InvariantCulture),
            });
        return true;
    }

    /// <summary>
    /// Counts pixels per quantised colour and returns the most common bins. Example: blue 200,
    /// green 100, red 30 falls in bin (16, 8, 2), whose base colour is (192, 96, 24). Alpha is
    /// ignored.
    /// </summary>
    private static IReadOnlyList<DominantColorBin> EnumerateDominantColorBins(
        ImageBuffer buffer,
        System.Windows.Int32Rect scopeBounds,
        int maxBins)
    {
        var counts = new Dictionary<int, int>();
        for (var y = scopeBounds.Y; y < scopeBounds.Y + scopeBounds.Height; y++)
        {
            var rowStart = y * buffer.Stride;
            for (var x = scopeBounds.X; x < scopeBounds.X + scopeBounds.Width; x++)
            {
                var pixelOffset = rowStart + (x * 4);
                var blue = buffer.Pixels[pixelOffset];
                var green = buffer.Pixels[pixelOffset + 1];
                var red = buffer.Pixels[pixelOffset + 2];
                // Each index is at most 21, so the three indices sit in separate bytes of the key.
                var key = ((blue / ColorQuantizationStep) << 16) |
                          ((green / ColorQuantizationStep) << 8) |
                          (red / ColorQuantizationStep);
                counts[key] = counts.TryGetValue(key, out var existing) ? existing + 1 : 1;
            }
        }

        // A bin needs 1% of the scope's pixels, and at least 48: a 400 x 300 scope needs 1200.
        var minPixels = Math.Max(MinTextBlockWidth, (int)Math.Round((double)(scopeBounds.Width * scopeBounds.Height) * 0.01));
        // Sorting before filtering and taking returns the most frequent qualifying bins, at most
        // maxBins of them.
        return counts
            .OrderByDescending(entry => entry.Value)
            .Where(entry => entry.Value >= minPixels)
            .Take(maxBins)
            .Select(entry => new DominantColorBin(
                Blue: (byte)Math.Min(255, ((entry.Key >> 16) & 0xFF) * ColorQuantizationStep),
                Green: (byte)Math.Min(255, ((entry.Key >> 8) & 0xFF) * ColorQuantizationStep),
                Red: (byte)Math.Min(255, (entry.Key & 0xFF) * ColorQuantizationStep)))
            .ToArray();
    }

    /// <summary>
    /// Marks each scope pixel within tolerance of the bin. The mask is scope-local and row-major
    /// with one byte per pixel, 0 or 1, and comes with per-row and per-column match totals for the
    /// projection step.
    /// </summary>
    private static ColorMaskResult BuildColorMask(
        ImageBuffer buffer,
        System.Windows.Int32Rect scopeBounds,
        DominantColorBin colorBin)
    {
        var mask = new byte[scopeBounds.Width * scopeBounds.Height];
        var rowCounts = new int[scopeBounds.Height];
        var columnCounts = new int[scopeBounds.Width];
        var matchCount = 0;

        for (var y = 0; y < scopeBounds.Height; y++)
        {
            var rowStart = (scopeBounds.Y + y) * buffer.Stride;
            var maskRow = y * scopeBounds.Width;
            for (var x = 0; x < scopeBounds.Width; x++)
            {
                var pixelOffset = rowStart + ((scopeBounds.X + x) * 4);
                var blue = buffer.Pixels[pixelOffset];
                var green = buffer.Pixels[pixelOffset + 1];
                var red = buffer.Pixels[pixelOffset + 2];
                if (!MatchesDominantColor(blue, green, red, colorBin))
                {
                    continue;
                }

                mask[maskRow + x] = 1;
                rowCounts[y]++;
                columnCounts[x]++;
                matchCount++;
            }
        }

        return new ColorMaskResult(mask, rowCounts, columnCounts, matchCount);
    }

    /// <summary>
    /// A pixel matches when every channel is within 14 of the bin's base value. For base 192 that
    /// accepts 178 to 206, covering the whole 192..203 bin plus levels just outside it on both
    /// sides.
    /// </summary>
    private static bool MatchesDominantColor(byte blue, byte green, byte red, DominantColorBin colorBin)
    {
        return Math.Abs(blue - colorBin.Blue) <= ColorMatchTolerance &&
               Math.Abs(green - colorBin.Green) <= ColorMatchTolerance &&
               Math.Abs(red - colorBin.Red) <= ColorMatchTolerance;
    }

    /// <summary>
    /// Decides whether a scope splits into a clear minority class under the threshold and, if so,
    /// which class is foreground. Pixels at or below the threshold count as dark.
    /// </summary>
    private static bool TryResolveForegroundPolarity(
        byte[] grayscale,
        int imageWidth,
        int scopeX,
        int scopeY,
        int scopeWidth,
        int scopeHeight,
        int threshold,
        out bool darkOnLight)
    {
        var darkMatches = 0;
        var lightMatches = 0;

        for (var y = 0; y < scopeHeight; y++)
        {
            var rowStart = (scopeY + y) * imageWidth;
            for (var x = 0; x < scopeWidth; x++)
            {
                var luminance = grayscale[rowStart + scopeX + x];
                if (luminance <= threshold)
                {
                    darkMatches++;
                }
                else
                {
                    lightMatches++;
                }
            }
        }

        var total = darkMatches + lightMatches;
        if (total <= 0)
        {
            darkOnLight = true;
            return false;
        }

        var darkRatio = darkMatches / (double)total;
        var lightRatio = lightMatches / (double)total;
        var foregroundRatio = Math.Min(darkRatio, lightRatio);
        // The minority must be 1% to 45% of the pixels. A flat scope, or a near half-and-half
        // split, fails and reports dark-on-light by default.
        if (foregroundRatio is < 0.010 or > 0.45)
        {
            darkOnLight = true;
            return false;
        }

        // The smaller class is foreground. Example: 150 dark pixels out of 1000 give a ratio of
        // 0.15, so dark-on-light.
        darkOnLight = darkRatio <= lightRatio;
        return true;
    }

    /// <summary>
    /// Averages foreground per row over the band and divides by block width, does the same per
    /// column over the block and divides by band height, and returns the mean of the two capped at
    /// 1. Row counts span the full scope width, so foreground beside the block raises the row part.
    /// Example: a 100 x 20 block with row average 30 and column average 8 gives (0.30 + 0.40) / 2 =
    /// 0.35.
    /// </summary>
    private static double ComputeFillRatio(
        IReadOnlyList<int> columnCounts,
        IReadOnlyList<int> rowCounts,
        Segment columnSegment,
        Segment rowSegment)
    {
        var segmentWidth = columnSegment.Length;
        var segmentHeight = rowSegment.Length;
        if (segmentWidth <= 0 || segmentHeight <= 0)
        {
            return 0;
        }

        double rowFillSum = 0;
        for (var y = rowSegment.Start; y <= rowSegment.End; y++)
        {
            rowFillSum += rowCounts[y];
        }
        rowFillSum /= Math.Max(1, rowSegment.Length);

        double columnFillSum = 0;
        for (var x = columnSegment.Start; x <= columnSegment.End; x++)
        {
            columnFillSum += columnCounts[x];
        }
        columnFillSum /= Math.Max(1, columnSegment.Length);

        var rowFillRatio = rowFillSum / Math.Max(1.0, segmentWidth);
        var columnFillRatio = columnFillSum / Math.Max(1.0, segmentHeight);
        return Math.Min(1.0, (rowFillRatio + columnFillRatio) / 2.0);
    }

    /// <summary>
    /// Counts mask hits inside rect, which is in mask coordinates; mask values are 0 or 1, so the
    /// sum is the match count.
    /// </summary>
    private static float ComputeMaskFillRatio(byte[] mask, int maskWidth, System.Windows.Int32Rect rect)
    {
        var filled = 0;
        for (var y = rect.Y; y < rect.Y + rect.Height; y++)
        {
            var rowOffset = y * maskWidth;
            for (var x = rect.X; x < rect.X + rect.Width; x++)
            {
                filled += mask[rowOffset + x];
            }
        }

        return filled / (float)Math.Max(1, rect.Width * rect.Height);
    }

    /// <summary>
    /// Compares mean luminance inside rect with an 8 px ring around it, clipped to the image, whose
    /// height is derived from the array length and width. Example: inside mean 240 and ring mean
    /// 200 give 40.
    /// </summary>
    private static float ComputeInnerOuterContrast(byte[] grayscale, int imageWidth, System.Windows.Int32Rect rect)
    {
        var expanded = ExpandRect(rect, imageWidth, grayscale.Length / Math.Max(1, imageWidth), padding: 8);
        // When the ring cannot grow in either direction, because rect already spans the whole
        // image, there is nothing outside to compare and the contrast is 0.
        if (expanded.Width <= rect.Width && expanded.Height <= rect.Height)
        {
            return 0;
        }

        double innerSum = 0;
        double outerSum = 0;
        var innerCount = 0;
        var outerCount = 0;
        for (var y = expanded.Y; y < expanded.Y + expanded.Height; y++)
        {
            var rowOffset = y * imageWidth;
            for (var x = expanded.X; x < expanded.X + expanded.Width; x++)
            {
                var luminance = grayscale[rowOffset + x];
                var isInner = x >= rect.X && x < (rect.X + rect.Width) && y >= rect.Y && y < (rect.Y + rect.Height);
                if (isInner)
                {
                    innerSum += luminance;
                    innerCount++;
                }
                else
                {
                    outerSum += luminance;
                    outerCount++;
                }
            }
        }

        if (innerCount == 0 || outerCount == 0)
        {
            return 0;
        }

        var innerMean = innerSum / innerCount;
        var outerMean = outerSum / outerCount;
        return (float)Math.Abs(innerMean - outerMean);
    }

    /// <summary>
    /// Pads rect on every side and clips it to 0..maxWidth and 0..maxHeight; width and height never
    /// drop below 1.
    /// </summary>
    private static System.Windows.Int32Rect ExpandRect(System.Windows.Int32Rect rect, int maxWidth, int maxHeight, int padding)
    {
        var left = Math.Max(0, rect.X - padding);
        var top = Math.Max(0, rect.Y - padding);
        var right = Math.Min(maxWidth, rect.X + rect.Width + padding);
        var bottom = Math.Min(maxHeight, rect.Y + rect.Height + padding);
        return new System.Windows.Int32Rect(
            left,
            top,
            Math.Max(1, right - left),
            Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Works like ExpandRect but clips to the scope instead of the image, with separate horizontal
    /// and vertical padding.
    /// </summary>
    private static System.Windows.Int32Rect InflateWithinScope(
        System.Windows.Int32Rect scopeBounds,
        System.Windows.Int32Rect rect,
        int horizontalPadding,
        int verticalPadding)
    {
        var left = Math.Max(scopeBounds.X, rect.X - horizontalPadding);
        var top = Math.Max(scopeBounds.Y, rect.Y - verticalPadding);
        var right = Math.Min(scopeBounds.X + scopeBounds.Width, rect.X + rect.Width + horizontalPadding);
        var bottom = Math.Min(scopeBounds.Y + scopeBounds.Height, rect.Y + rect.Height + verticalPadding);
        return new System.Windows.Int32Rect(
            left,
            top,
            Math.Max(1, right - left),
            Math.Max(1, bottom - top));
    }

    /// <summary>
    /// The threshold level itself is foreground in both polarities, because both tests include
    /// equality.
    /// </summary>
    private static bool IsForeground(byte luminance, int threshold, bool darkOnLight)
    {
        return darkOnLight ? luminance <= threshold : luminance >= threshold;
    }

    /// <summary>
    /// Otsu's method over the scope's grayscale histogram: the returned level is the top of the
    /// darker class, at the split that maximises between-class variance.
    /// </summary>
    private static int ComputeOtsuThreshold(byte[] grayscale, int imageWidth, int scopeX, int scopeY, int scopeWidth, int scopeHeight)
    {
        var histogram = new int[256];
        for (var y = 0; y < scopeHeight; y++)
        {
            var rowOffset = (scopeY + y) * imageWidth;
            for (var x = 0; x < scopeWidth; x++)
            {
                histogram[grayscale[rowOffset + scopeX + x]]++;
            }
        }

        var total = scopeWidth * scopeHeight;
        long totalWeightedSum = 0;
        for (var level = 0; level < histogram.Length; level++)
        {
            totalWeightedSum += (long)level * histogram[level];
        }

        long backgroundCount = 0;
        long backgroundWeightedSum = 0;
        var maxBetweenClassVariance = double.MinValue;
        var threshold = 128;

        for (var level = 0; level < histogram.Length; level++)
        {
            backgroundCount += histogram[level];
            if (backgroundCount == 0)
            {
                continue;
            }

            // Once every pixel is in the darker class the search ends. A scope with a single grey
            // level never gets a split and keeps the default 128, so an all-200 scope has no dark
            // pixels and fails the polarity test.
            var foregroundCount = total - backgroundCount;
            if (foregroundCount == 0)
            {
                break;
            }

            backgroundWeightedSum += (long)level * histogram[level];
            var backgroundMean = backgroundWeightedSum / (double)backgroundCount;
            var foregroundMean = (totalWeightedSum - backgroundWeightedSum) / (double)foregroundCount;
            var meanDelta = backgroundMean - foregroundMean;
            // The variance uses raw counts rather than proportions; the total is fixed, so the
            // maximising level is the same.
            var betweenClassVariance = backgroundCount * foregroundCount * meanDelta * meanDelta;
            // The strict comparison keeps the lowest level among ties.
            if (betweenClassVariance <= maxBetweenClassVariance)
            {
                continue;
            }

            maxBetweenClassVariance = betweenClassVariance;
            threshold = level;
        }

        return threshold;
    }

    /// <summary>
    /// Turns a count profile into runs of indices whose count reaches minimumCount, bridging up to
    /// maxGap low entries inside a run; a run ends at its last qualifying index and is kept if at
    /// least minLength long. Example: minimumCount 3, maxGap 2 and counts 0,5,5,0,0,0 close the run
    /// at index 5, giving Segment(1, 2).
    /// </summary>
    private static List<Segment> BuildSegments(IReadOnlyList<int> counts, int minimumCount, int maxGap, int minLength)
    {
        var segments = new List<Segment>();
        var start = -1;
        var gap = 0;

        for (var index = 0; index < counts.Count; index++)
        {
            if (counts[index] >= minimumCount)
            {
                if (start < 0)
                {
                    start = index;
                }

                gap = 0;
                continue;
            }

            if (start < 0)
            {
                continue;
            }

            gap++;
            if (gap <= maxGap)
            {
                continue;
            }

            var end = index - gap;
            if (end - start + 1 >= minLength)
            {
                segments.Add(new Segment(start, end));
            }

            start = -1;
            gap = 0;
        }

        // A run still open at the end closes at the last index, so trailing low entries within
        // maxGap are included in it.
        if (start >= 0)
        {
            var end = counts.Count - 1;
            if (end - start + 1 >= minLength)
            {
                segments.Add(new Segment(start, end));
            }
        }

        return segments;
    }

    /// <summary>
    /// Passes every argument straight to the frame record constructor in the same order.
    /// </summary>
    private static CaptureFrameMetadata CreateFrame(
        string frameId,
        string sourceId,
        System.Windows.Int32Rect bounds,
        string kind,
        double confidence,
        string label,
        string? parentFrameId,
        int depth,
        IReadOnlyList<string> tags,
        IReadOnlyDictionary<string, string> attributes)
    {
        return new CaptureFrameMetadata(
            frameId,
            sourceId,
            bounds,
            kind,
            confidence,
            label,
            parentFrameId,
            depth,
            tags,
            attributes);
    }

    /// <summary>
    /// Copies the attributes and sets "scope", replacing any existing value; the input dictionary
    /// is not changed.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CreateScopedAttributes(
        IReadOnlyDictionary<string, string> attributes,
        string scopeKind)
    {
        var scopedAttributes = attributes.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.Ordinal);
        scopedAttributes["scope"] = scopeKind;
        return scopedAttributes;
    }

    /// <summary>
    /// Accepts a frame only if it clears every existing frame: intersection over union below 0.78
    /// and the nesting rule in TryResolveContainment. The first failure rejects it, and accepted
    /// frames are appended, so frames added earlier take precedence.
    /// </summary>
    private static bool TryAddFrame(List<CaptureFrameMetadata> frames, CaptureFrameMetadata candidate)
    {
        foreach (var existing in frames)
        {
            var overlapRatio = ComputeIoU(existing.Bounds, candidate.Bounds);
            if (overlapRatio >= 0.78f)
            {
                return false;
            }

            if (!TryResolveContainment(existing, candidate))
            {
                return false;
            }
        }

        frames.Add(candidate);
        return true;
    }

    /// <summary>
    /// Frames that do not nest always pass. Nested frames are rejected when they share a kind or
    /// label, ignoring case, or the outer area is at most 1.35 times the inner: a 1000 px area
    /// frame over a 700 px one (ratio 1.43) passes if kind and label differ.
    /// </summary>
    private static bool TryResolveContainment(CaptureFrameMetadata existing, CaptureFrameMetadata candidate)
    {
        var candidateContainsExisting = Contains(candidate.Bounds, existing.Bounds);
        var existingContainsCandidate = Contains(existing.Bounds, candidate.Bounds);
        if (!candidateContainsExisting && !existingContainsCandidate)
        {
            return true;
        }

        // Equal areas make the existing frame the base, giving a ratio of 1 and so a rejection.
        var isCandidateLarger = Area(existing.Bounds) < Area(candidate.Bounds);
        var baseFrame = isCandidateLarger ? candidate : existing;
        var subFrame = isCandidateLarger ? existing : candidate;
        var areaRatio = Area(baseFrame.Bounds) / Math.Max(1f, Area(subFrame.Bounds));

        var rejectNestedPair =
            string.Equals(existing.Kind, candidate.Kind, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(existing.Label, candidate.Label, StringComparison.OrdinalIgnoreCase) ||
            areaRatio <= 1.35f;

        return !rejectNestedPair;
    }

    /// <summary>
    /// Edges are inclusive, so a rectangle contains itself and both containment flags can be true.
    /// </summary>
    private static bool Contains(System.Windows.Int32Rect outer, System.Windows.Int32Rect inner)
    {
        return inner.X >= outer.X
            && inner.Y >= outer.Y
            && inner.X + inner.Width <= outer.X + outer.Width
            && inner.Y + inner.Height <= outer.Y + outer.Height;
    }

    private static float Area(System.Windows.Int32Rect rect) => rect.Width * rect.Height;

    /// <summary>
    /// Example: two 10 x 10 squares offset 5 px horizontally share 50 px of a 150 px union, giving
    /// 0.33. Disjoint rectangles give 0, and a zero union also gives 0.
    /// </summary>
    private static float ComputeIoU(System.Windows.Int32Rect left, System.Windows.Int32Rect right)
    {
        var x1 = Math.Max(left.X, right.X);
        var y1 = Math.Max(left.Y, right.Y);
        var x2 = Math.Min(left.X + left.Width, right.X + right.Width);
        var y2 = Math.Min(left.Y + left.Height, right.Y + right.Height);

        var intersectionWidth = Math.Max(0, x2 - x1);
        var intersectionHeight = Math.Max(0, y2 - y1);
        var intersectionArea = intersectionWidth * intersectionHeight;
        var unionArea = (left.Width * left.Height) + (right.Width * right.Height) - intersectionArea;

        return unionArea > 0
            ? intersectionArea / (float)unionArea
            : 0f;
    }

    /// <summary>
    /// A region to analyse; ParentFrameId and ParentDepth describe the frame it came from, null and
    /// -1 for the whole image.
    /// </summary>
    private sealed record DetectionScope(
        System.Windows.Int32Rect Bounds,
        string? ParentFrameId,
        int ParentDepth,
        string ScopeKind,
        bool TryCreateHeader)
    {
        /// <summary>
        /// Ignores case, unlike the ordinal ScopeKind == "image" test in DetectTextBlocks.
        /// </summary>
        public bool IsImageScope => string.Equals(ScopeKind, "image", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ForegroundPolarity holds "dark-on-light" or "light-on-dark", naming which side of the
    /// threshold was taken as foreground.
    /// </summary>
    private sealed record DetectedTextBlock(
        System.Windows.Int32Rect Bounds,
        double Confidence,
        string ForegroundPolarity);

    private sealed record DetectedUniformRegion(
        System.Windows.Int32Rect Bounds,
        string Kind,
        string Label,
        double Confidence,
        IReadOnlyDictionary<string, string> Attributes);

    /// <summary>
    /// Mask is scope-local and row-major with 0 or 1 per pixel; RowCounts and ColumnCounts total it
    /// along each axis, and MatchCount totals it overall.
    /// </summary>
    private sealed record ColorMaskResult(
        byte[] Mask,
        int[] RowCounts,
        int[] ColumnCounts,
        int MatchCount);

    /// <summary>
    /// Pixels holds BGRA bytes with Stride bytes per row; Grayscale holds one luminance byte per
    /// pixel with no padding.
    /// </summary>
    private readonly record struct ImageBuffer(
        int Width,
        int Height,
        int Stride,
        byte[] Pixels,
        byte[] Grayscale);

    /// <summary>
    /// Holds the lower bound of a quantised bin, each channel a multiple of 12.
    /// </summary>
    private readonly record struct DominantColorBin(byte Blue, byte Green, byte Red);
    /// <summary>
    /// Start and End are both inclusive, so Segment(4, 9) has length 6.
    /// </summary>
    private readonly record struct Segment(int Start, int End)
    {
        public int Length => End - Start + 1;
    }
}
