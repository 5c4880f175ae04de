/*
 * Finds rectangular visual frames in a captured bitmap and returns the ones a selection step
 * keeps. The bitmap is normalized to 32-bit BGRA, copied into a byte buffer with a grayscale
 * plane, and wrapped in an OpenCV BGR Mat that every detection pass shares. Detector candidates
 * come first. Search scopes are then built from large top-level window frames in the structure
 * metadata, from detector candidates and from the whole image. Each scope is scanned for a header
 * and body, text blocks, uniform color regions and foreground objects, and all raw candidates then
 * pass through grouping, profile resolution and selection, in that order.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Dallario.Models;

namespace Dallario.Services;

internal sealed partial class FrameOutlinePrototypeVisualFrameExtractionService
{
    /// <summary>
    /// Runs the full debug pipeline and keeps only the count of composed candidates, the selected
    /// frames and the profile key; the raw and composed lists are dropped.
    /// </summary>
    public FrameOutlinePrototypeVisualFrameExtractionResult Extract(BitmapSource captureImage, CaptureStructureMetadata? structure)
    {
        var debug = ExtractDebug(captureImage, structure);
        return new FrameOutlinePrototypeVisualFrameExtractionResult(
            debug.ComposedCandidates.Count,
            debug.SelectedFrames,
            debug.SelectionProfileKey);
    }

    /// <summary>
    /// Returns the raw, composed and selected candidates together so each stage can be inspected; a
    /// null structure only removes the window-frame scopes, while detector and whole-image scopes
    /// still run.
    /// </summary>
    internal FrameOutlinePrototypeVisualFrameExtractionDebugResult ExtractDebug(BitmapSource captureImage, CaptureStructureMetadata? structure)
    {
        ArgumentNullException.ThrowIfNull(captureImage);
        // A zero-size image returns the empty result before any pixel copy or OpenCV work, which
        // also keeps ClipToImage's clamp bounds from crossing.
        if (captureImage.PixelWidth <= 0 || captureImage.PixelHeight <= 0)
        {
            return FrameOutlinePrototypeVisualFrameExtractionDebugResult.Empty;
        }

        // Conversion must come before the buffer copy because CreateImageBuffer assumes four bytes
        // per pixel; Pbgra32 is accepted as is, so premultiplied channel values reach the
        // grayscale plane unchanged.
        var imageBuffer = CreateImageBuffer(EnsureBgra32(captureImage));
        // The BGR Mat lives until the method returns and is read by the text, uniform and
        // foreground passes, which cut per-scope sub-Mats from it.
        using var mat = CreateColorImageMat(imageBuffer);
        var rawCandidates = new List<FrameOutlinePrototypeVisualFrameCandidate>();
        // One counter is passed by ref through the detector and every synthetic step, so each
        // numbered id such as frame-vision-text-007 is unique within this extraction; D3 pads to
        // three digits and larger numbers simply grow longer.
        var nextSyntheticId = 1;

        // Detector output is collected before scopes are resolved because ResolveScopes turns some
        // of these candidates into anchor scopes.
        foreach (var candidate in _detectorCandidateService.Detect(mat, ref nextSyntheticId))
        {
            AddIfDistinct(rawCandidates, candidate);
        }

        // The scope list is built once here, so candidates added inside the loop below never
        // become scopes themselves; the order is window roots, detector anchors, then the whole
        // image.
        var scopes = ResolveScopes(structure, rawCandidates, captureImage.PixelWidth, captureImage.PixelHeight);

        foreach (var scope in scopes)
        {
            // Set only when a header is found in this scope; DetectUniformRegions uses it to drop
            // regions that overlap the header and start above its bottom edge.
            Int32Rect? detectedHeader = null;
            // Text and refinement passes use this scope; it is swapped for the body area when both
            // a header and a body are found, so the header strip is not searched again.
            var scopeForText = scope;
            // Only window-root scopes ask for a header, and the header test reads the grayscale
            // plane rather than the Mat.
            if (scope.TryCreateHeader && TryDetectHeaderFrame(imageBuffer.Grayscale, imageBuffer.Width, scope.Bounds, out var headerBounds))
            {
                var headerSyntheticId = $"frame-vision-header-{nextSyntheticId++:D3}";
                AddIfDistinct(rawCandidates, new FrameOutlinePrototypeVisualFrameCandidate(
                    headerSyntheticId,
                    headerBounds,
                    Kind: "header",
                    Label: "Window header",
                    Confidence: 0.88d,
                    Source: "synthetic-header",
                    ParentFrameId: scope.ParentFrameId,
                    Depth: scope.ParentDepth + 1,
                    ScopeKind: scope.ScopeKind,
                    Attributes: new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["scope"] = scope.ScopeKind
                    }));
                // Kept even if no body frame fits below it, in which case the original scope is
                // searched with the header still inside.
                detectedHeader = headerBounds;

                if (TryCreateBodyFrame(scope.Bounds, headerBounds, out var bodyBounds))
                {
                    var bodySyntheticId = $"frame-vision-dialog-body-{nextSyntheticId++:D3}";
                    AddIfDistinct(rawCandidates, new FrameOutlinePrototypeVisualFrameCandidate(
                        bodySyntheticId,
                        bodyBounds,
                        Kind: "dialog-body",
                        Label: "Dialog body",
                        Confidence: 0.82d,
                        Source: "synthetic-dialog-body",
                        ParentFrameId: scope.ParentFrameId,
                        Depth: scope.ParentDepth + 1,
                        ScopeKind: scope.ScopeKind,
                        Attributes: new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["scope"] = scope.ScopeKind,
                            ["derivedFrom"] = "header"
                        }));
                    // The body scope parents its children under the body id, one level deeper than
                    // the body itself, and its dialog-body anchor kind turns on both uniform and
                    // foreground refinement, which a plain window scope does not get.
                    scopeForText = new SearchScope(
                        bodySyntheticId,
                        bodyBounds,
                        bodySyntheticId,
                        ParentDepth: scope.ParentDepth + 1,
                        ScopeKind: "dialog-body",
                        TryCreateHeader: false,
                        IsImageScope: false,
                        AnchorKind: "dialog-body");
                }
            }

            // Text detection runs for every scope, including the whole image.
            foreach (var textCandidate in DetectTextBlocks(mat, scopeForText, ref nextSyntheticId))
            {
                AddIfDistinct(rawCandidates, textCandidate);
            }

            if (ShouldRunUniformRegionRefinement(scopeForText))
            {
                foreach (var uniformCandidate in DetectUniformRegions(mat, scopeForText, detectedHeader, ref nextSyntheticId))
                {
                    AddIfDistinct(rawCandidates, uniformCandidate);
                }
            }

            if (ShouldRunForegroundRefinement(scopeForText))
            {
                foreach (var foregroundCandidate in DetectForegroundObjects(mat, scopeForText, ref nextSyntheticId))
                {
                    AddIfDistinct(rawCandidates, foregroundCandidate);
                }
            }
        }

        // Empty only when nothing at all was found; once any raw candidate exists, the result
        // keeps the raw and composed lists even if selection later picks nothing.
        if (rawCandidates.Count == 0)
        {
            return FrameOutlinePrototypeVisualFrameExtractionDebugResult.Empty;
        }

        // Composition, profile resolution and selection all get full-image dimensions, not scope
        // sizes.
        var composedCandidates = _groupingService.Compose(
            rawCandidates,
            captureImage.PixelWidth,
            captureImage.PixelHeight);

        // The profile must be resolved from the composed set before selection because Select takes
        // it as input; its key is reported in both result shapes.
        var selectionProfile = _selectionProfileService.Resolve(
            composedCandidates,
            captureImage.PixelWidth,
            captureImage.PixelHeight);
        var selectedFrames = _selectionService.Select(
            composedCandidates,
            captureImage.PixelWidth,
            captureImage.PixelHeight,
            selectionProfile);

        // An empty selection is reported as Array.Empty, so the result never holds the list object
        // Select returned.
        if (selectedFrames.Count == 0)
        {
            return new FrameOutlinePrototypeVisualFrameExtractionDebugResult(
                rawCandidates,
                composedCandidates,
                Array.Empty<FrameOutlinePrototypeVisualFrameCandidate>(),
                selectionProfile.ProfileKey);
        }

        return new FrameOutlinePrototypeVisualFrameExtractionDebugResult(
            rawCandidates,
            composedCandidates,
            selectedFrames,
            selectionProfile.ProfileKey);
    }

    /// <summary>
    /// Builds scopes in a fixed order: up to four window roots from metadata, up to twelve detector
    /// anchors, and always the whole image last.
    /// </summary>
    private static IReadOnlyList<SearchScope> ResolveScopes(
        CaptureStructureMetadata? structure,
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> detectorCandidates,
        int imageWidth,
        int imageHeight)
    {
        var scopes = new List<SearchScope>();
        if (structure is not null)
        {
            // ToDictionary throws ArgumentException if two sources share an id, and that exception
            // propagates out of ExtractDebug.
            var sourcesById = structure.Sources.ToDictionary(source => source.SourceId, StringComparer.Ordinal);
            // A frame qualifies only at depth 0, wider than 80 and taller than 48, with a known
            // source from the window-tree provider; a null Depth fails the == 0 test, so the ?? 0
            // fallback below always sees 0. The four largest by width times height are kept.
            var windowFrames = structure.Frames
                .Where(frame => frame.Depth == 0
                    && frame.Bounds.Width > 80
                    && frame.Bounds.Height > 48
                    && sourcesById.TryGetValue(frame.SourceId, out var source)
                    && string.Equals(source.ProviderKey, WindowsHwndTreeProviderKey, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(frame => frame.Bounds.Width * frame.Bounds.Height)
                .Take(4);

            foreach (var frame in windowFrames)
            {
                // The indexer cannot miss here because the filter already found this source id
                // with TryGetValue.
                scopes.Add(new SearchScope(
                    frame.FrameId,
                    NormalizeFrameBounds(frame.Bounds, sourcesById[frame.SourceId], imageWidth, imageHeight),
                    frame.FrameId,
                    ParentDepth: frame.Depth ?? 0,
                    ScopeKind: "hwnd-root",
                    TryCreateHeader: true,
                    IsImageScope: false,
                    AnchorKind: "window"));
            }
        }

        foreach (var scope in CreateDetectorAnchorScopes(detectorCandidates, imageWidth, imageHeight))
        {
            scopes.Add(scope);
        }

        // The whole-image scope is always added, with ParentDepth -1 so its candidates land at
        // depth 0 with no parent.
        scopes.Add(new SearchScope(
            "image",
            new Int32Rect(0, 0, imageWidth, imageHeight),
            ParentFrameId: null,
            ParentDepth: -1,
            ScopeKind: "image",
            TryCreateHeader: false,
            IsImageScope: true,
            AnchorKind: null));

        return scopes;
    }

    /// <summary>
    /// Keeps anchor-kind detector candidates of moderate size, ranks them by kind priority, then
    /// confidence, then Area, and turns the top twelve into padded, image-clipped scopes that carry
    /// the candidate's id, depth and kind.
    /// </summary>
    private static IReadOnlyList<SearchScope> CreateDetectorAnchorScopes(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> detectorCandidates,
        int imageWidth,
        int imageHeight)
    {
        return detectorCandidates
            .Where(candidate => IsDetectorAnchorKind(candidate.Kind))
            .Where(candidate => ShouldCreateDetectorAnchorScope(candidate.Bounds, imageWidth, imageHeight))
            .OrderByDescending(candidate => ResolveDetectorAnchorPriority(candidate.Kind))
            .ThenByDescending(candidate => candidate.Confidence)
            .ThenByDescending(candidate => Area(candidate.Bounds))
            .Take(12)
            .Select(candidate =>
            {
                var padding = ResolveDetectorAnchorPadding(candidate);
                return new SearchScope(
                    candidate.FrameId,
                    ExpandAndClip(candidate.Bounds, imageWidth, imageHeight, padding),
                    candidate.FrameId,
                    candidate.Depth,
                    "detector-anchor",
                    TryCreateHeader: false,
                    IsImageScope: false,
                    AnchorKind: candidate.Kind);
            })
            .ToArray();
    }

    /// <summary>
    /// Matching is case-insensitive, but the priority and padding switches compare exactly, so a
    /// kind differing only in case passes here yet gets priority 1 and the default padding minimum.
    /// </summary>
    private static bool IsDetectorAnchorKind(string kind)
    {
        return kind.Equals("header", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("dialog-body", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("sidebar", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("toolbar", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("card", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("panel", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("text-block", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("image-block", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("element", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("button", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("input-field", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("person", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires both sides to be at least 24 px and Area to lie between MinAreaRatio (0.002) and
    /// 0.55 of the image; for 1920×1080 that band is about 4,147 to 1,140,480. Math.Max(1f, ...)
    /// keeps the divisor nonzero.
    /// </summary>
    private static bool ShouldCreateDetectorAnchorScope(Int32Rect bounds, int imageWidth, int imageHeight)
    {
        var areaRatio = Area(bounds) / Math.Max(1f, imageWidth * imageHeight);
        return bounds.Width >= 24
            && bounds.Height >= 24
            && areaRatio >= MinAreaRatio
            && areaRatio <= 0.55f;
    }

    /// <summary>
    /// Higher sorts first, so dialog bodies outrank panels and cards, which outrank bars and
    /// headers; the default is reached only by kinds outside this case-sensitive list.
    /// </summary>
    private static int ResolveDetectorAnchorPriority(string kind)
    {
        return kind switch
        {
            "dialog-body" => 7,
            "panel" => 6,
            "card" => 6,
            "sidebar" => 5,
            "toolbar" => 5,
            "header" => 5,
            "image-block" => 4,
            "person" => 4,
            "text-block" => 3,
            "element" => 2,
            "button" => 2,
            "input-field" => 2,
            _ => 1,
        };
    }

    /// <summary>
    /// Pads by 10% of the shorter side, raised to a per-kind minimum and clamped to 8–32 px. A
    /// 200×80 card gives 8, raised to 12; a 400×300 panel gives 30; an 800×600 image block gives
    /// 60, cut to 32.
    /// </summary>
    private static int ResolveDetectorAnchorPadding(FrameOutlinePrototypeVisualFrameCandidate candidate)
    {
        var proportionalPadding = (int)Math.Round(Math.Max(1, Math.Min(candidate.Bounds.Width, candidate.Bounds.Height)) * 0.1f);
        var kindMinimum = candidate.Kind switch
        {
            "image-block" => 18,
            "dialog-body" => 16,
            "panel" => 14,
            "card" => 12,
            "person" => 10,
            _ => 8,
        };
        return Math.Clamp(Math.Max(kindMinimum, proportionalPadding), 8, 32);
    }

    /// <summary>
    /// Whole-image scopes always run it; otherwise only container-like anchor kinds do. Window
    /// roots carry kind window, so they never run it unless they are replaced by a dialog-body
    /// scope.
    /// </summary>
    private static bool ShouldRunUniformRegionRefinement(SearchScope scope)
    {
        if (scope.IsImageScope)
        {
            return true;
        }

        return scope.AnchorKind is not null
            && (scope.AnchorKind.Equals("dialog-body", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("panel", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("card", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("sidebar", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("toolbar", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("image-block", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("row-region", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("column-region", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("panel-region", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whole-image scopes always run it; otherwise element-like kinds and the larger containers do,
    /// while header, sidebar, toolbar and text-block anchors and window roots do not.
    /// </summary>
    private static bool ShouldRunForegroundRefinement(SearchScope scope)
    {
        if (scope.IsImageScope)
        {
            return true;
        }

        return scope.AnchorKind is not null
            && (scope.AnchorKind.Equals("element", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("button", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("input-field", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("person", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("card", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("panel", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("image-block", StringComparison.OrdinalIgnoreCase)
                || scope.AnchorKind.Equals("dialog-body", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Picks the rectangle that stands for a window frame. A source marked capture-local uses the
    /// frame's own bounds. Otherwise the source's originalBounds attribute, if it parses, replaces
    /// the frame bounds entirely. Failing both, the frame bounds are used, and every branch clips
    /// to the image.
    /// </summary>
    private static Int32Rect NormalizeFrameBounds(Int32Rect bounds, CaptureStructureSourceMetadata source, int imageWidth, int imageHeight)
    {
        if (source.Attributes.TryGetValue(CoordinateSpaceAttributeName, out var coordinateSpace)
            && string.Equals(coordinateSpace, CaptureLocalCoordinateSpaceValue, StringComparison.OrdinalIgnoreCase))
        {
            return ClipToImage(bounds, imageWidth, imageHeight);
        }

        if (!source.Attributes.TryGetValue("originalBounds", out var rawOriginalBounds)
            || !TryParseBounds(rawOriginalBounds, out var originalBounds))
        {
            return ClipToImage(bounds, imageWidth, imageHeight);
        }

        return ClipToImage(originalBounds, imageWidth, imageHeight);
    }

    /// <summary>
    /// Expects x,y,width,height as four comma-separated integers; spaces are trimmed and empty
    /// entries dropped, so 10, 20, ,300,200 still parses as (10,20,300,200). Any other count or a
    /// non-integer leaves bounds as Int32Rect.Empty and returns false.
    /// </summary>
    private static bool TryParseBounds(string value, out Int32Rect bounds)
    {
        bounds = Int32Rect.Empty;
        var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 4
            || !int.TryParse(parts[0], out var x)
            || !int.TryParse(parts[1], out var y)
            || !int.TryParse(parts[2], out var width)
            || !int.TryParse(parts[3], out var height))
        {
            return false;
        }

        bounds = new Int32Rect(x, y, width, height);
        return true;
    }

    /// <summary>
    /// Keeps the origin inside the image and the far edges between origin+1 and the image edge, so
    /// the result is at least 1×1 and fully inside. In a 100×100 image, (-10,5,50,20) becomes
    /// (0,5,40,20) and (150,0,10,10) becomes (99,0,1,10). Image sizes must be positive or the clamp
    /// bounds cross.
    /// </summary>
    private static Int32Rect ClipToImage(Int32Rect rect, int imageWidth, int imageHeight)
    {
        var x = Math.Clamp(rect.X, 0, Math.Max(0, imageWidth - 1));
        var y = Math.Clamp(rect.Y, 0, Math.Max(0, imageHeight - 1));
        var right = Math.Clamp(rect.X + rect.Width, x + 1, imageWidth);
        var bottom = Math.Clamp(rect.Y + rect.Height, y + 1, imageHeight);
        return new Int32Rect(x, y, Math.Max(1, right - x), Math.Max(1, bottom - y));
    }

    /// <summary>
    /// Grows the rectangle by padding on all four sides before clipping, so an anchor at the image
    /// edge only grows on the sides away from that edge.
    /// </summary>
    private static Int32Rect ExpandAndClip(Int32Rect rect, int imageWidth, int imageHeight, int padding)
    {
        return ClipToImage(
            new Int32Rect(
                rect.X - padding,
                rect.Y - padding,
                rect.Width + (padding * 2),
                rect.Height + (padding * 2)),
            imageWidth,
            imageHeight);
    }

    /// <summary>
    /// Returns Bgra32 and Pbgra32 sources unchanged and converts anything else to Bgra32; the
    /// converted bitmap is frozen so it can be read from other threads.
    /// </summary>
    private static BitmapSource EnsureBgra32(BitmapSource source)
    {
        if (source.Format == PixelFormats.Bgra32 || source.Format == PixelFormats.Pbgra32)
        {
            return source;
        }

        var converted = new FormatConvertedBitmap();
        converted.BeginInit();
        converted.Source = source;
        converted.DestinationFormat = PixelFormats.Bgra32;
        converted.EndInit();
        converted.Freeze();
        return converted;
    }

    private static ImageBuffer CreateImageBuffer(BitmapSource image)
    {
        // The stride is exactly four bytes per pixel with no row padding, which
        // CreateColorImageMat relies on when it copies the array straight into a Mat.
        var stride = image.PixelWidth * 4;
        var pixels = new byte[stride * image.PixelHeight];
        image.CopyPixels(pixels, stride, 0);

        // The grayscale plane weights red, green and blue by 0.299, 0.587 and 0.114 and ignores
        // alpha; pure red (255,0,0) gives 76.245, rounded to 76.
        var grayscale = new byte[image.PixelWidth * image.PixelHeight];
        for (var row = 0; row < image.PixelHeight; row++)
        {
            var rowOffset = row * stride;
            var grayscaleOffset = row * image.PixelWidth;
            for (var column = 0; column < image.PixelWidth; column++)
            {
                var pixelOffset = rowOffset + (column * 4);
                var blue = pixels[pixelOffset];
                var green = pixels[pixelOffset + 1];
                var red = pixels[pixelOffset + 2];
                grayscale[grayscaleOffset + column] = (byte)Math.Clamp(
                    (int)Math.Round((red * 0.299d) + (green * 0.587d) + (blue * 0.114d)),
                    0,
                    255);
            }
        }

        return new ImageBuffer(image.PixelWidth, image.PixelHeight, stride, pixels, grayscale);
    }

    /// <summary>
    /// Copies the BGRA bytes into a freshly allocated continuous 4-channel Mat, converts that to
    /// 3-channel BGR, dropping alpha, and disposes the temporary; the caller owns the returned Mat.
    /// </summary>
    private static Mat CreateColorImageMat(ImageBuffer imageBuffer)
    {
        using var bgra = new Mat(imageBuffer.Height, imageBuffer.Width, MatType.CV_8UC4);
        Marshal.Copy(imageBuffer.Pixels, 0, bgra.Data, imageBuffer.Pixels.Length);
        var bgr = new Mat();
        Cv2.CvtColor(bgra, bgr, ColorConversionCodes.BGRA2BGR);
        return bgr;
    }

    /// <summary>
    /// Scans the top band of the scope row by row, counting pixels on the foreground side of an
    /// Otsu threshold taken over that band. Rows with enough foreground count as text, and the run
    /// ends after more than two blank rows follow text. The header always starts at the scope top
    /// and is tall enough to cover the last text row.
    /// </summary>
    private static bool TryDetectHeaderFrame(byte[] grayscale, int imageWidth, Int32Rect scope, out Int32Rect headerBounds)
    {
        headerBounds = Int32Rect.Empty;
        // Scopes smaller than 120×48 are rejected before any pixel is read.
        if (scope.Width < 120 || scope.Height < 48)
        {
            return false;
        }

        // The band is 18% of the scope height, kept within 18–72 rows; an 800×500 scope gives 90,
        // cut to 72.
        var maxHeaderHeight = Math.Min(Math.Clamp((int)Math.Round(scope.Height * 0.18d), 18, 72), Math.Max(1, scope.Height));
        if (maxHeaderHeight < 12)
        {
            return false;
        }

        var threshold = ComputeOtsuThreshold(grayscale, imageWidth, scope.X, scope.Y, scope.Width, maxHeaderHeight);
        // Returns false when TryResolveForegroundPolarity fails; otherwise darkOnLight decides
        // which side of the threshold IsForeground treats as text.
        if (!TryResolveForegroundPolarity(grayscale, imageWidth, scope.X, scope.Y, scope.Width, maxHeaderHeight, threshold, out var darkOnLight))
        {
            return false;
        }

        var firstLine = -1;
        var lastLine = -1;
        var consecutiveGap = 0;
        // A text row resets the gap budget to 2; each blank row after text spends one, and the
        // third blank row in a row drives it below zero and ends the scan.
        const int maxHeaderGap = 2;

        for (var row = 0; row < maxHeaderHeight; row++)
        {
            var foregroundPixels = 0;
            for (var column = 0; column < scope.Width; column++)
            {
                // Row-major index into the full-image grayscale plane; the scope bounds come from
                // ClipToImage, so they stay inside it.
                var value = grayscale[((scope.Y + row) * imageWidth) + scope.X + column];
                if (IsForeground(value, threshold, darkOnLight))
                {
                    foregroundPixels++;
                }
            }

            // A row counts as text at max(8, 2% of the scope width) foreground pixels, which is 16
            // for an 800-wide scope.
            var lineThreshold = Math.Max(8, (int)Math.Round(scope.Width * 0.02d));
            if (foregroundPixels >= lineThreshold)
            {
                if (firstLine < 0)
                {
                    firstLine = row;
                }

                lastLine = row;
                consecutiveGap = maxHeaderGap;
                continue;
            }

            if (firstLine >= 0)
            {
                consecutiveGap--;
                if (consecutiveGap < 0)
                {
                    break;
                }
            }
        }

        if (firstLine < 0 || lastLine < firstLine)
        {
            return false;
        }

        // Measures from the band top to the last text row, adds 10 pixels of margin and clamps to
        // between 16 and the band height.
        // This makes the later height check true whenever the band is at least 16 rows.
        var detectedHeight = Math.Clamp(lastLine + 10, 16, maxHeaderHeight);
        if (detectedHeight < 16)
        {
            return false;
        }

        // Continuing the 800×500 example, text on rows 20–34 followed by blank rows 35–37 stops
        // the scan with lastLine 34 and gives a header of (X, Y, 800, 44) at the scope top.
        headerBounds = new Int32Rect(scope.X, scope.Y, scope.Width, detectedHeight);
        return true;
    }

    /// <summary>
    /// The body runs from the header's bottom to the scope's bottom at full scope width; Math.Min
    /// keeps bodyTop inside the scope, so a header reaching past it yields height 0 and fails. A
    /// scope at y=100 with height 500 and a header of height 44 gives a body at y=144 with height
    /// 456.
    /// </summary>
    private static bool TryCreateBodyFrame(Int32Rect scopeBounds, Int32Rect headerBounds, out Int32Rect bodyBounds)
    {
        bodyBounds = Int32Rect.Empty;
        var bodyTop = Math.Min(
            scopeBounds.Y + scopeBounds.Height,
            headerBounds.Y + headerBounds.Height);
        var bodyHeight = (scopeBounds.Y + scopeBounds.Height) - bodyTop;
        if (scopeBounds.Width < 120 || bodyHeight < 48)
        {
            return false;
        }

        bodyBounds = new Int32Rect(scopeBounds.X, bodyTop, scopeBounds.Width, bodyHeight);
        return true;
    }

    /// <summary>
    /// Runs two Otsu passes over the scope in grayscale, first treating dark pixels as text, then
    /// light ones. Each pass closes with a wide, short kernel to fuse characters into line blobs,
    /// opens with 5×3 to trim specks, keeps line-shaped contours, groups them with
    /// BuildTextBlockClusters and scores the surviving clusters. Results are in image coordinates,
    /// parented to the scope, and at most MaxTextCandidatesPerScope by confidence.
    /// </summary>
    private static IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> DetectTextBlocks(
        Mat image,
        SearchScope scope,
        ref int nextSyntheticId)
    {
        var detected = new List<FrameOutlinePrototypeVisualFrameCandidate>();
        var scopeRect = ToCvRect(scope.Bounds, image.Width, image.Height);
        if (scopeRect.Width <= 0 || scopeRect.Height <= 0)
        {
            return detected;
        }

        // The sub-Mat shares the image's pixels, and everything found in it stays in scope-local
        // coordinates until offset by scopeRect.
        using var region = new Mat(image, scopeRect);
        using var gray = new Mat();
        Cv2.CvtColor(region, gray, ColorConversionCodes.BGR2GRAY);
        var polarityPasses = new[] { true, false };
        foreach (var darkOnLight in polarityPasses)
        {
            using var binary = new Mat();
            Cv2.Threshold(
                gray,
                binary,
                0,
                255,
                darkOnLight ? ThresholdTypes.BinaryInv | ThresholdTypes.Otsu : ThresholdTypes.Binary | ThresholdTypes.Otsu);

            // The kernel width is 14% of the scope width kept within 31–121, and the height is
            // 2.4% of the scope height kept within 5–9, both passed through MakeOdd; a 600×400
            // scope gives 84 and 10, the latter cut to 9, before MakeOdd.
            var horizontalCloseWidth = MakeOdd(Math.Clamp((int)Math.Round(scopeRect.Width * 0.14d), 31, 121));
            var verticalCloseHeight = MakeOdd(Math.Clamp((int)Math.Round(scopeRect.Height * 0.024d), 5, 9));
            using var closeKernel = Cv2.GetStructuringElement(
                MorphShapes.Rect,
                new OpenCvSharp.Size(horizontalCloseWidth, verticalCloseHeight));
            using var closed = new Mat();
            Cv2.MorphologyEx(binary, closed, MorphTypes.Close, closeKernel, iterations: 1);

            using var smootherKernel = Cv2.GetStructuringElement(
                MorphShapes.Rect,
                new OpenCvSharp.Size(5, 3));
            Cv2.MorphologyEx(closed, closed, MorphTypes.Open, smootherKernel, iterations: 1);

            Cv2.FindContours(
                closed,
                out var lineContours,
                out _,
                RetrievalModes.External,
                ContourApproximationModes.ApproxSimple);

            var lineRects = new List<OpenCvSharp.Rect>();
            foreach (var contour in lineContours.OrderByDescending(points => Cv2.ContourArea(points)))
            {
                var rect = Cv2.BoundingRect(contour);
                if (rect.Width <= 0 || rect.Height <= 0)
                {
                    continue;
                }

                var widthRatio = rect.Width / (float)scopeRect.Width;
                var heightRatio = rect.Height / (float)scopeRect.Height;
                var aspectRatio = rect.Width / (float)Math.Max(1, rect.Height);
                var rectangularity = (float)(Cv2.ContourArea(contour) / Math.Max(1d, rect.Width * rect.Height));
                // A line blob must span at least 10% of the scope width, be 3% to 20% of the scope
                // height, be over 1.3 times wider than tall and fill at least 8% of its bounding
                // box; in a 600×400 scope that means at least 60 wide and 12 to 80 tall.
                if (widthRatio < 0.10f
                    || heightRatio < 0.03f
                    || heightRatio > 0.2f
                    || aspectRatio < 1.3f
                    || rectangularity < 0.08f)
                {
                    continue;
                }

                lineRects.Add(rect);
            }

            foreach (var cluster in BuildTextBlockClusters(lineRects, scopeRect))
            {
                // Clusters get 4 px of padding inside the scope-local rectangle, then must be at
                // least 8.5% as wide as the scope, 4.5% to 86% as tall, have an aspect of at least
                // 0.45 and a TotalArea of at least 8% of the padded box.
                var paddedBounds = InflateRect(
                    cluster.Bounds,
                    new OpenCvSharp.Rect(0, 0, scopeRect.Width, scopeRect.Height),
                    horizontalPadding: 4,
                    verticalPadding: 4);
                var widthRatio = paddedBounds.Width / (float)scopeRect.Width;
                var heightRatio = paddedBounds.Height / (float)scopeRect.Height;
                var aspectRatio = paddedBounds.Width / (float)Math.Max(1, paddedBounds.Height);
                var densityRatio = cluster.TotalArea / Math.Max(1f, paddedBounds.Width * paddedBounds.Height);
                if (widthRatio < 0.085f
                    || heightRatio < 0.045f
                    || heightRatio > 0.86f
                    || aspectRatio < 0.45f
                    || densityRatio < 0.08f)
                {
                    continue;
                }

                // Bounds are shifted from scope-local to image coordinates by scopeRect's origin.
                // Confidence adds 0.07 per line up to 0.34 (five lines reach the cap), 0.28 of
                // widthRatio, heightRatio up to 0.22 and 0.18 of density; three lines, 0.5, 0.1
                // and 0.4 give 0.21+0.14+0.10+0.072 = 0.522 before ScoreToConfidence.
                detected.Add(new FrameOutlinePrototypeVisualFrameCandidate(
                    $"frame-vision-text-{nextSyntheticId++:D3}",
                    new Int32Rect(
                        scopeRect.X + paddedBounds.X,
                        scopeRect.Y + paddedBounds.Y,
                        paddedBounds.Width,
                        paddedBounds.Height),
                    Kind: "text-block",
                    Label: "Text block",
                    Confidence: ScoreToConfidence(
                        Math.Min(0.34f, cluster.LineCount * 0.07f)
                        + (widthRatio * 0.28f)
                        + Math.Min(0.22f, heightRatio)
                        + (densityRatio * 0.18f)),
                    Source: "synthetic-text-block-group",
                    ParentFrameId: scope.ParentFrameId,
                    Depth: scope.ParentDepth + 1,
                    ScopeKind: scope.ScopeKind,
                    Attributes: new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["scope"] = scope.ScopeKind,
                        ["foregroundPolarity"] = darkOnLight ? "dark-on-light" : "light-on-dark"
                    }));
            }

            // For non-image scopes, the closed mask of each pass may also yield one box candidate
            // for the scope, so at most one such box is added per polarity.
            if (!scope.IsImageScope
                && TryCreateForegroundBoxCandidate(
                    closed,
                    scope,
                    scopeRect,
                    ref nextSyntheticId,
                    out var scopeBoxCandidate))
            {
                detected.Add(scopeBoxCandidate!);
            }

            // Checked only after a full pass, so a pass can overshoot the cap; the final ordering
            // and Take trim the list to the highest confidences.
            if (detected.Count >= MaxTextCandidatesPerScope)
            {
                break;
            }
        }

        return detected
            .OrderByDescending(candidate => candidate.Confidence)
            .Take(MaxTextCandidatesPerScope)
            .ToArray();
    }

    /// <summary>
    /// For each dominant color bin of the scope, masks the matching BGR pixels, closes gaps with
    /// 7×7 and removes specks with 3×3. It then keeps contour boxes that are wide, tall and solid
    /// enough, cover no more than 36% of the scope, reach a contrast of at least 3 and do not sit
    /// on the header. Each survivor is labeled by ClassifyUniformRegion.
    /// </summary>
    private static IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> DetectUniformRegions(
        Mat image,
        SearchScope scope,
        Int32Rect? headerBounds,
        ref int nextSyntheticId)
    {
        var detected = new List<FrameOutlinePrototypeVisualFrameCandidate>();
        var scopeRect = ToCvRect(scope.Bounds, image.Width, image.Height);
        if (scopeRect.Width <= 0 || scopeRect.Height <= 0)
        {
            return detected;
        }

        using var region = new Mat(image, scopeRect);
        using var gray = new Mat();
        Cv2.CvtColor(region, gray, ColorConversionCodes.BGR2GRAY);

        foreach (var colorBin in EnumerateDominantColorBins(region, MaxDominantColorBins))
        {
            using var mask = new Mat();
            Cv2.InRange(region, colorBin.Lower, colorBin.Upper, mask);

            using var closeKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(7, 7));
            Cv2.MorphologyEx(mask, mask, MorphTypes.Close, closeKernel, iterations: 1);
            using var openKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(3, 3));
            Cv2.MorphologyEx(mask, mask, MorphTypes.Open, openKernel, iterations: 1);

            Cv2.FindContours(
                mask,
                out var contours,
                out _,
                RetrievalModes.External,
                ContourApproximationModes.ApproxSimple);

            foreach (var contour in contours.OrderByDescending(points => Cv2.ContourArea(points)))
            {
                var rect = Cv2.BoundingRect(contour);
                if (rect.Width <= 0 || rect.Height <= 0)
                {
                    continue;
                }

                var areaRatio = (float)(rect.Width * rect.Height) / Math.Max(1, scopeRect.Width * scopeRect.Height);
                var widthRatio = rect.Width / (float)scopeRect.Width;
                var heightRatio = rect.Height / (float)scopeRect.Height;
                var fillRatio = (float)(Cv2.ContourArea(contour) / Math.Max(1d, rect.Width * rect.Height));
                // In a 1000×600 scope a region must be at least 80 wide and 30 tall, its box may
                // cover at most 216,000 px, and its contour must fill 35% of that box.
                if (widthRatio < 0.08f
                    || heightRatio < 0.05f
                    || areaRatio > 0.36f
                    || fillRatio < 0.35f)
                {
                    continue;
                }

                var contrast = ComputeInnerOuterContrast(gray, rect);
                if (contrast < 3f)
                {
                    continue;
                }

                var pxBounds = new Int32Rect(
                    scopeRect.X + rect.X,
                    scopeRect.Y + rect.Y,
                    rect.Width,
                    rect.Height);
                if (headerBounds is not null && Intersects(headerBounds.Value, pxBounds) && pxBounds.Y < headerBounds.Value.Y + headerBounds.Value.Height)
                {
                    continue;
                }

                ClassifyUniformRegion(scope.Bounds, pxBounds, out var label, out var displayLabel);

                // Confidence weighs fill at 0.45, contrast/48 up to 0.25, widthRatio up to 0.2 and
                // heightRatio up to 0.1; a fill of 0.8, contrast of 24, width of 0.3 and height of
                // 0.4 give 0.36+0.25+0.2+0.1 = 0.91 before ScoreToConfidence.
                detected.Add(new FrameOutlinePrototypeVisualFrameCandidate(
                    $"frame-vision-region-{nextSyntheticId++:D3}",
                    pxBounds,
                    label,
                    displayLabel,
                    Confidence: ScoreToConfidence(
                        (fillRatio * 0.45f)
                        + Math.Min(0.25f, contrast / 48f)
                        + Math.Min(0.2f, widthRatio)
                        + Math.Min(0.1f, heightRatio)),
                    Source: "synthetic-uniform-region",
                    ParentFrameId: scope.ParentFrameId,
                    Depth: scope.ParentDepth + 1,
                    ScopeKind: scope.ScopeKind,
                    Attributes: new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["scope"] = scope.ScopeKind,
                        ["contrast"] = contrast.ToString("F2", CultureInfo.InvariantCulture)
                    }));

                // Hitting the cap returns at once in discovery order, skipping the confidence sort
                // below, and any color bins not yet visited are never searched.
                if (detected.Count >= MaxUniformCandidatesPerScope)
                {
                    return detected;
                }
            }
        }

        return detected
            .OrderByDescending(candidate => candidate.Confidence)
            .Take(MaxUniformCandidatesPerScope)
            .ToArray();
    }

    /// <summary>
    /// Marks as foreground any pixel darker than near-white or with HSV saturation of at least 20,
    /// cleans the mask, and takes outer contours with an area of 300 or more. Each contour is tried
    /// alone, then groups of two or more nearby contours are tried as one object. Duplicates are
    /// skipped, and the best MaxForegroundCandidatesPerScope by confidence are returned.
    /// </summary>
    private static IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> DetectForegroundObjects(
        Mat image,
        SearchScope scope,
        ref int nextSyntheticId)
    {
        var detected = new List<FrameOutlinePrototypeVisualFrameCandidate>();
        var scopeRect = ToCvRect(scope.Bounds, image.Width, image.Height);
        if (scopeRect.Width <= 0 || scopeRect.Height <= 0)
        {
            return detected;
        }

        using var region = new Mat(image, scopeRect);
        using var gray = new Mat();
        Cv2.CvtColor(region, gray, ColorConversionCodes.BGR2GRAY);
        using var hsv = new Mat();
        Cv2.CvtColor(region, hsv, ColorConversionCodes.BGR2HSV);

        using var nonWhite = new Mat();
        // BinaryInv at 244 sets pixels 245–255 to 0 and every darker pixel to 255.
        Cv2.Threshold(gray, nonWhite, 244, 255, ThresholdTypes.BinaryInv);
        using var saturated = new Mat();
        // OpenCV 8-bit HSV uses hue 0–180, so this range admits any hue and value and tests
        // saturation alone, which lets light but colored pixels join the mask.
        Cv2.InRange(
            hsv,
            new OpenCvSharp.Scalar(0, 20, 0),
            new OpenCvSharp.Scalar(180, 255, 255),
            saturated);

        using var foreground = new Mat();
        Cv2.BitwiseOr(nonWhite, saturated, foreground);
        using var openKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(3, 3));
        // Opening with 3×3 first removes isolated specks, then closing with 5×5 bridges small gaps
        // inside objects.
        Cv2.MorphologyEx(foreground, foreground, MorphTypes.Open, openKernel, iterations: 1);
        using var closeKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(5, 5));
        Cv2.MorphologyEx(foreground, foreground, MorphTypes.Close, closeKernel, iterations: 1);

        Cv2.FindContours(
            foreground,
            out var contours,
            out _,
            RetrievalModes.External,
            ContourApproximationModes.ApproxSimple);

        var componentBounds = new List<ForegroundObjectComponent>();
        foreach (var contour in contours.OrderByDescending(points => Cv2.ContourArea(points)))
        {
            var contourArea = Cv2.ContourArea(contour);
            if (contourArea < 300d)
            {
                continue;
            }

            var rect = Cv2.BoundingRect(contour);
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                continue;
            }

            var paddedBounds = InflateRect(
                rect,
                new OpenCvSharp.Rect(0, 0, scopeRect.Width, scopeRect.Height),
                horizontalPadding: 2,
                verticalPadding: 2);
            // Bounds are padded by 2 px within the scope, but the stored area is the raw contour
            // area, not the area of the padded box.
            componentBounds.Add(new ForegroundObjectComponent(
                paddedBounds,
                (float)contourArea));
        }

        foreach (var component in componentBounds)
        {
            if (TryCreateForegroundObjectCandidate(
                component.Bounds,
                component.Area,
                componentCount: 1,
                scope,
                scopeRect,
                ref nextSyntheticId,
                out var candidate))
            {
                AddIfDistinct(detected, candidate!);
            }
        }

        // Clusters are built with a 24 px gap and a multiplier of 8; single-component clusters are
        // skipped because each component was already tried on its own above.
        foreach (var cluster in BuildForegroundObjectClusters(componentBounds, clusterGapPixels: 24, maxMergeAreaMultiplier: 8f))
        {
            if (cluster.ComponentCount <= 1)
            {
                continue;
            }

            if (TryCreateForegroundObjectCandidate(
                cluster.Bounds,
                cluster.TotalContourArea,
                cluster.ComponentCount,
                scope,
                scopeRect,
                ref nextSyntheticId,
                out var candidate))
            {
                AddIfDistinct(detected, candidate!);
            }
        }

        return detected
            .OrderByDescending(candidate => candidate.Confidence)
            .Take(MaxForegroundCandidatesPerScope)
            .ToArray();
    }

    /// <summary>
    /// Tests for sidebar, toolbar and card in that order and falls back to panel, using size ratios
    /// and whether the region lies within 4 px of each scope edge. In a 1000×600 scope, a 200×400
    /// region at offset (0,40) is left-anchored, 0.2 wide and 0.67 tall, so it is a sidebar; a
    /// 300×200 region at (100,100) touches no edge, so it is a card.
    /// </summary>
    private static void ClassifyUniformRegion(
        Int32Rect scopeBounds,
        Int32Rect bounds,
        out string label,
        out string displayLabel)
    {
        var widthRatio = bounds.Width / (float)Math.Max(1, scopeBounds.Width);
        var heightRatio = bounds.Height / (float)Math.Max(1, scopeBounds.Height);
        var offsetX = bounds.X - scopeBounds.X;
        var offsetY = bounds.Y - scopeBounds.Y;
        var leftAnchored = offsetX <= 4;
        var topAnchored = offsetY <= 4;
        // Right and bottom anchoring compare the region's far edge, as a scope-relative offset,
        // with the scope size less 4.
        var rightAnchored = (offsetX + bounds.Width) >= (scopeBounds.Width - 4);
        var bottomAnchored = (offsetY + bounds.Height) >= (scopeBounds.Height - 4);

        if ((leftAnchored || rightAnchored) && widthRatio <= 0.36f && heightRatio >= 0.50f)
        {
            label = "sidebar";
            displayLabel = "Sidebar";
            return;
        }

        // A toolbar needs the top edge, at least 45% of the width and at most 22% of the height; a
        // wide, short strip touching the bottom instead falls through to panel.
        if (topAnchored && widthRatio >= 0.45f && heightRatio <= 0.22f)
        {
            label = "toolbar";
            displayLabel = "Toolbar";
            return;
        }

        if (!leftAnchored
            && !topAnchored
            && !rightAnchored
            && !bottomAnchored
            && widthRatio >= 0.18f
            && widthRatio <= 0.80f
            && heightRatio >= 0.12f
            && heightRatio <= 0.72f)
        {
            label = "card";
            displayLabel = "Card";
            return;
        }

        label = "panel";
        displayLabel = "Panel";
    }
}
