/*
 * Scores and picks visual frame candidates, and supplies the geometry, clustering and thresholding
 * helpers that the extraction pass relies on. SelectCandidates ranks candidates with
 * EvaluateCandidate, then walks them greedily. It rejects strong IoU overlaps and containment
 * duplicates and caps frames per kind and in total. AddIfDistinct and ShouldReplaceDuplicate
 * deduplicate raw candidates from the same source as they are collected, replacing an entry in
 * place instead of appending. The two candidate factories take scope-local OpenCV rects, offset
 * them into image coordinates and take ids from a counter passed by ref. ComputeOtsuThreshold and
 * TryResolveForegroundPolarity read the flat grayscale buffer used for header detection.
 */
using System.Globalization;
using System.Windows;
using OpenCvSharp;
using Dallario.Models;

namespace Dallario.Services;

internal sealed partial class FrameOutlinePrototypeVisualFrameExtractionService
{
    /// <summary>
    /// Greedy pick in score order. A candidate is skipped when it has IoU of at least 0.8 with an
    /// already selected frame, or when it is a containment duplicate of a different non-layout
    /// kind.
    /// </summary>
    private static IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> SelectCandidates(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates,
        int imageWidth,
        int imageHeight)
    {
        // EvaluateCandidate returns null for candidates outside the area range and for text blocks
        // touching more than two image edges, and those are dropped here. Equal scores are broken
        // by larger bounding-box area first.
        var ranked = candidates
            .Select(candidate => EvaluateCandidate(candidate, imageWidth, imageHeight))
            .Where(result => result is not null)
            .Select(result => result!)
            .OrderByDescending(result => result.SelectionScore)
            .ThenByDescending(result => result.Candidate.Bounds.Width * result.Candidate.Bounds.Height)
            .ToArray();

        var selected = new List<FrameOutlinePrototypeVisualFrameCandidate>();
        // Per-kind counts use case-insensitive keys and are only incremented when a candidate is
        // appended, never when one replaces an existing frame.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var result in ranked)
        {
            var candidate = result.Candidate;
            var hasStrongOverlap = false;
            // Each candidate is compared with every frame selected so far, and the first overlap
            // or containment match decides its fate.
            for (var index = 0; index < selected.Count; index++)
            {
                var existing = selected[index];
                // For example, two 100x100 boxes offset by 5 pixels horizontally intersect in
                // 95x100 = 9500 pixels, the union is 10500 and IoU is about 0.905, so the later
                // one is skipped.
                if (ComputeIoU(existing.Bounds, candidate.Bounds) >= 0.8f)
                {
                    hasStrongOverlap = true;
                    break;
                }

                if (IsContainmentDuplicate(existing.Bounds, candidate.Bounds, out var smaller, out var larger))
                {
                    // Nesting of two different layout kinds, such as a card inside a panel, is
                    // allowed.
                    if (!string.Equals(existing.Kind, candidate.Kind, StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsLayoutRegionLabel(existing.Kind) && IsLayoutRegionLabel(candidate.Kind))
                        {
                            continue;
                        }

                        // A containment duplicate of a different kind where at least one kind is
                        // not a layout label is suppressed. For example, an element whose area is
                        // 1.2 to 6 times smaller than a selected panel and lies at least 92%
                        // inside it.
                        hasStrongOverlap = true;
                        break;
                    }

                    // A containment duplicate of the same kind is never added. At most it replaces
                    // the existing frame in place, so per-label counts do not change.
                    if (ShouldReplaceContainedTextBlock(existing, candidate, smaller, larger, result.SelectionScore))
                    {
                        // The replacement takes over the existing slot without being re-tested
                        // against the other selected frames.
                        selected[index] = candidate;
                    }

                    hasStrongOverlap = true;
                    break;
                }
            }

            if (hasStrongOverlap)
            {
                continue;
            }

            // A label is added when it has no cap, has no count yet, or is below its cap.
            if (!MaxPerLabel.TryGetValue(candidate.Kind, out var limit)
                || !counts.TryGetValue(candidate.Kind, out var currentCount)
                || currentCount < limit)
            {
                selected.Add(candidate);
                // The count is incremented after the add, so a kind with a cap of N stops
                // accepting once N frames of it are selected.
                counts[candidate.Kind] = counts.TryGetValue(candidate.Kind, out var count) ? count + 1 : 1;
                // Reaching MaxSelectedFrames ends the walk, and the remaining lower-ranked
                // candidates are never considered.
                if (selected.Count >= MaxSelectedFrames)
                {
                    break;
                }
            }
        }

        // Frames come back in ranked order, except that a replacement keeps the position of the
        // frame it replaced.
        return selected;
    }

    private static ScoredVisualCandidate? EvaluateCandidate(
        FrameOutlinePrototypeVisualFrameCandidate candidate,
        int imageWidth,
        int imageHeight)
    {
        var imageArea = Math.Max(1f, imageWidth * imageHeight);
        // Area is relative to the whole image. For example, a 200x100 box in a 1000x800 image
        // gives 20000 / 800000 = 0.025.
        var areaRatio = (candidate.Bounds.Width * candidate.Bounds.Height) / imageArea;
        if (areaRatio < MinAreaRatio || areaRatio > MaxAreaRatio)
        {
            return null;
        }

        var edgeTouches = CountEdgeTouches(candidate.Bounds, imageWidth, imageHeight);
        // Text blocks touching more than two image edges are discarded as probable full-width
        // backgrounds.
        if (candidate.Kind == "text-block" && edgeTouches > 2)
        {
            return null;
        }

        var centerX = candidate.Bounds.X + (candidate.Bounds.Width / 2f);
        var centerY = candidate.Bounds.Y + (candidate.Bounds.Height / 2f);
        // The distance is 0 at the image center and 1 at a corner, so the center term below ranges
        // from 0.22 down to 0.
        var normalizedCenterDistance = ComputeNormalizedCenterDistance(centerX, centerY, imageWidth, imageHeight);
        // Kinds missing from CompactTargetArea aim at 0.12 of the image, and kinds missing from
        // LabelBonus get no bonus. With an area ratio of 0.025 and the default target, the size
        // penalty is 0.095 * 0.75 = 0.07125.
        var targetArea = CompactTargetArea.TryGetValue(candidate.Kind, out var resolvedTargetArea) ? resolvedTargetArea : 0.12d;
        var labelBonus = LabelBonus.TryGetValue(candidate.Kind, out var resolvedBonus) ? resolvedBonus : 0d;
        // A text block of 300x90 has an aspect ratio of about 3.33 and gets the 0.14 bonus, while
        // 240x90 (about 2.67) does not.
        var isWideTextBlock = candidate.Kind == "text-block"
            && (candidate.Bounds.Width / (double)Math.Max(1, candidate.Bounds.Height)) >= 3d;
        var layoutSliverBonus = candidate.Kind is "toolbar" or "header"
            && (candidate.Bounds.Width / (double)Math.Max(1, candidate.Bounds.Height)) >= 4d
                ? 0.1d
                : 0d;

        // Confidence carries 1.8 times its weight. For example, a centered header with confidence
        // 0.88 and an area ratio of 0.05 scores 1.584 + 0.34 + 0.22 = 2.144, plus 0.1 if its
        // aspect ratio is at least 4.
        var selectionScore = (candidate.Confidence * 1.8d) + labelBonus
            + (isWideTextBlock ? 0.14d : 0d)
            + layoutSliverBonus
            + Math.Max(0d, 0.22d - (normalizedCenterDistance * 0.22d))
            - (Math.Abs(targetArea - areaRatio) * 0.75d);
        return new ScoredVisualCandidate(candidate, selectionScore);
    }

    /// <summary>
    /// Only applies when both frames are text blocks and the incoming candidate is the larger box
    /// of the containment pair. It decides whether a wider line group should take the place of a
    /// narrower one already selected.
    /// </summary>
    private static bool ShouldReplaceContainedTextBlock(
        FrameOutlinePrototypeVisualFrameCandidate existing,
        FrameOutlinePrototypeVisualFrameCandidate incoming,
        Int32Rect smaller,
        Int32Rect larger,
        double incomingScore)
    {
        if (!string.Equals(existing.Kind, "text-block", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(incoming.Kind, "text-block", StringComparison.OrdinalIgnoreCase)
            || !AreEqualBounds(larger, incoming.Bounds))
        {
            return false;
        }

        // For example, an existing 200x40 block (aspect 5.0) and an incoming 300x40 block (aspect
        // 7.5) give widening 1.5, height ratio 1.0 and an aspect gain of 2.5, so only the score
        // check remains.
        var incomingAspectRatio = larger.Width / Math.Max(1f, larger.Height);
        var existingAspectRatio = smaller.Width / Math.Max(1f, smaller.Height);
        var incomingWideningRatio = larger.Width / Math.Max(1f, smaller.Width);
        var incomingHeightRatio = larger.Height / Math.Max(1f, smaller.Height);
        // These are the farthest right and bottom edges of the two boxes, measured from the image
        // origin, and are not the width and height of their union.
        var extentWidth = Math.Max(existing.Bounds.X + existing.Bounds.Width, incoming.Bounds.X + incoming.Bounds.Width);
        var extentHeight = Math.Max(existing.Bounds.Y + existing.Bounds.Height, incoming.Bounds.Y + incoming.Bounds.Height);
        // The existing frame is re-scored against the extent of the two boxes rather than the
        // image. Its score is therefore not on the same scale as incomingScore.
        var existingScore = EvaluateCandidate(existing, extentWidth, extentHeight);
        // If re-scoring rejects the existing frame, its score counts as 0, which makes the delta
        // test easier to pass.
        var scoreDelta = incomingScore - (existingScore?.SelectionScore ?? 0d);
        // A wider text block wins when it is at least 1.35 times as wide, keeps at least 90% of
        // the height, and its score is at most 0.1 lower.
        return incomingWideningRatio >= 1.35f
            && incomingHeightRatio >= 0.9f
            && incomingAspectRatio >= existingAspectRatio + 0.4f
            && scoreDelta >= -0.1f;
    }

    /// <summary>
    /// Field-wise comparison, used to confirm that the incoming candidate is the larger box chosen
    /// by IsContainmentDuplicate.
    /// </summary>
    private static bool AreEqualBounds(Int32Rect left, Int32Rect right)
    {
        return left.X == right.X
            && left.Y == right.Y
            && left.Width == right.Width
            && left.Height == right.Height;
    }

    /// <summary>
    /// The switch matches labels exactly and is case-sensitive, while the kind comparison in
    /// SelectCandidates ignores case.
    /// </summary>
    private static bool IsLayoutRegionLabel(string label)
    {
        return label switch
        {
            "text-block" or "header" or "dialog-body" or "sidebar" or "toolbar" or "card" or "panel" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Both out values are always assigned. For example, a 100x50 box lying fully inside a 150x80
    /// box gives overlap 1.0 and area ratio 12000 / 5000 = 2.4, which counts as a containment
    /// duplicate.
    /// </summary>
    private static bool IsContainmentDuplicate(
        Int32Rect first,
        Int32Rect second,
        out Int32Rect smaller,
        out Int32Rect larger)
    {
        // On equal areas the first rect becomes smaller and the second larger, and the check below
        // then returns false.
        smaller = Area(first) <= Area(second) ? first : second;
        larger = Area(first) <= Area(second) ? second : first;
        // Equal areas never count as containment, so same-size shifted boxes are left to the IoU
        // test.
        if (Area(larger) <= Area(smaller))
        {
            return false;
        }

        var left = Math.Max(larger.X, smaller.X);
        var top = Math.Max(larger.Y, smaller.Y);
        var right = Math.Min(larger.X + larger.Width, smaller.X + smaller.Width);
        var bottom = Math.Min(larger.Y + larger.Height, smaller.Y + smaller.Height);
        var intersectionWidth = Math.Max(0, right - left);
        var intersectionHeight = Math.Max(0, bottom - top);
        var overlapRatio = (intersectionWidth * intersectionHeight) / Math.Max(1f, Area(smaller));
        var areaRatio = Area(larger) / Math.Max(1f, Area(smaller));

        // The smaller box must be at least 92% inside the larger one, and the larger one must be
        // 1.2 to 6 times its area.
        return overlapRatio >= 0.92f && areaRatio >= 1.2f && areaRatio <= 6f;
    }

    /// <summary>
    /// Linear scan that stops at the first same-source entry judged a duplicate. The raw candidate
    /// list in extraction and the per-scope foreground list both go through here.
    /// </summary>
    private static void AddIfDistinct(
        IList<FrameOutlinePrototypeVisualFrameCandidate> existing,
        FrameOutlinePrototypeVisualFrameCandidate candidate)
    {
        for (var index = 0; index < existing.Count; index++)
        {
            var existingCandidate = existing[index];
            // IoU is computed for every entry, even though entries from another source are skipped
            // right after.
            var iou = ComputeIoU(existingCandidate.Bounds, candidate.Bounds);
            // Only candidates from the same source are compared. A different detector never
            // suppresses another one here.
            if (!string.Equals(existingCandidate.Source, candidate.Source, StringComparison.OrdinalIgnoreCase)
                || (iou < MaxAreaRatio && !IsNearDuplicateByContainment(existingCandidate.Bounds, candidate.Bounds)))
            {
                continue;
            }

            // The replacement keeps the existing index, so list order reflects first discovery
            // rather than the winning candidate.
            if (ShouldReplaceDuplicate(existingCandidate, candidate))
            {
                existing[index] = candidate;
            }
            // At most one existing entry is checked per match. The candidate either replaces it or
            // is dropped; it is never appended.
            return;
        }

        existing.Add(candidate);
    }

    /// <summary>
    /// Three rules are tried in order: better origin priority, a tighter box, then a clear
    /// confidence gain. For example, a current 100x100 box at 0.80 and a 90x90 candidate at 0.75 of
    /// equal depth gives 8100 &lt; 9200 and 0.75 &gt;= 0.72, so the candidate wins.
    /// </summary>
    private static bool ShouldReplaceDuplicate(
        FrameOutlinePrototypeVisualFrameCandidate current,
        FrameOutlinePrototypeVisualFrameCandidate candidate)
    {
        var currentPriority = ResolveDuplicatePriority(current);
        var candidatePriority = ResolveDuplicatePriority(candidate);
        // Higher-priority origins win unless their confidence is more than 0.1 lower.
        if (candidatePriority > currentPriority && candidate.Confidence >= current.Confidence - 0.1d)
        {
            return true;
        }

        var currentArea = Area(current.Bounds);
        var candidateArea = Area(candidate.Bounds);
        // A tighter box, under 92% of the current area, wins when confidence drops by no more than
        // 0.08 and the depth is not shallower.
        if (candidateArea < currentArea * 0.92f
            && candidate.Confidence >= current.Confidence - 0.08d
            && candidate.Depth >= current.Depth)
        {
            return true;
        }

        // Without a priority or tightness advantage, the candidate must beat the current
        // confidence by more than 0.1. At 0.80 that means above 0.90.
        return candidate.Confidence > current.Confidence + 0.1d;
    }

    private static int ResolveDuplicatePriority(FrameOutlinePrototypeVisualFrameCandidate candidate)
    {
        // Ranking: sources containing ":model", then image scope, then anchor or window scopes,
        // then everything else.
        if (candidate.Source.Contains(":model", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (candidate.ScopeKind.Equals("image", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (candidate.ScopeKind.Equals("detector-anchor", StringComparison.OrdinalIgnoreCase)
            || candidate.ScopeKind.Equals("hwnd-root", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Uses the same clamping as ClipToImage but yields an OpenCV rect for Mat ROIs. For example,
    /// bounds (-10, 5, 50, 20) in a 100x100 image give x 0, right 40, and a result of (0, 5, 40,
    /// 20).
    /// </summary>
    private static OpenCvSharp.Rect ToCvRect(Int32Rect bounds, int imageWidth, int imageHeight)
    {
        var x = Math.Clamp(bounds.X, 0, Math.Max(0, imageWidth - 1));
        var y = Math.Clamp(bounds.Y, 0, Math.Max(0, imageHeight - 1));
        var right = Math.Clamp(bounds.X + bounds.Width, x + 1, imageWidth);
        var bottom = Math.Clamp(bounds.Y + bounds.Height, y + 1, imageHeight);
        return new OpenCvSharp.Rect(x, y, Math.Max(1, right - x), Math.Max(1, bottom - y));
    }

    /// <summary>
    /// Strict comparisons mean boxes that only share an edge do not intersect. A region starting at
    /// y = 30 below a header spanning rows 0 to 29 is not treated as overlapping it.
    /// </summary>
    private static bool Intersects(Int32Rect left, Int32Rect right)
    {
        return left.X < right.X + right.Width
            && left.X + left.Width > right.X
            && left.Y < right.Y + right.Height
            && left.Y + left.Height > right.Y;
    }

    /// <summary>
    /// Compares the mean gray level inside rect with a ring up to 8 pixels wide around it, clipped
    /// to the gray Mat. Both rects are scope-local.
    /// </summary>
    private static float ComputeInnerOuterContrast(Mat gray, OpenCvSharp.Rect rect)
    {
        var expanded = ExpandRect(rect, gray.Width, gray.Height, padding: 8);
        // Returns 0 when the region already fills the scope on both axes, because then there is no
        // outer ring to compare against.
        if (expanded.Width <= rect.Width && expanded.Height <= rect.Height)
        {
            return 0f;
        }

        // Both masks are the full size of the scope image, and thickness -1 fills the rectangle.
        using var innerMask = new Mat(gray.Size(), MatType.CV_8UC1, Scalar.Black);
        Cv2.Rectangle(innerMask, rect, Scalar.White, -1);

        using var outerMask = new Mat(gray.Size(), MatType.CV_8UC1, Scalar.Black);
        Cv2.Rectangle(outerMask, expanded, Scalar.White, -1);
        // Drawing the inner rect black on the filled outer rect leaves only the surrounding ring
        // in the mask.
        Cv2.Rectangle(outerMask, rect, Scalar.Black, -1);

        var innerMean = Cv2.Mean(gray, innerMask);
        var outerMean = Cv2.Mean(gray, outerMask);
        // The gray Mat has one channel, so only Val0 carries the mean. The result is an absolute
        // difference in gray levels from 0 to 255.
        return (float)Math.Abs(innerMean.Val0 - outerMean.Val0);
    }

    /// <summary>
    /// Clips to the range from 0 to maxWidth and maxHeight. OpenCV Right and Bottom are X + Width
    /// and Y + Height, one past the last pixel.
    /// </summary>
    private static OpenCvSharp.Rect ExpandRect(OpenCvSharp.Rect rect, int maxWidth, int maxHeight, int padding)
    {
        var left = Math.Max(0, rect.X - padding);
        var top = Math.Max(0, rect.Y - padding);
        var right = Math.Min(maxWidth, rect.Right + padding);
        var bottom = Math.Min(maxHeight, rect.Bottom + padding);
        return new OpenCvSharp.Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Builds one box around every nonzero pixel of the mask passed in. In DetectTextBlocks that is
    /// the closed and opened text mask of the current polarity.
    /// </summary>
    private static bool TryCreateForegroundBoxCandidate(
        Mat binaryMask,
        SearchScope scope,
        OpenCvSharp.Rect scopeRect,
        ref int nextSyntheticId,
        out FrameOutlinePrototypeVisualFrameCandidate? candidate)
    {
        candidate = null;

        using var points = new Mat();
        Cv2.FindNonZero(binaryMask, points);
        // An all-zero mask yields no points and no candidate.
        if (points.Empty())
        {
            return false;
        }

        var foregroundBounds = Cv2.BoundingRect(points);
        if (foregroundBounds.Width <= 0 || foregroundBounds.Height <= 0)
        {
            return false;
        }

        var widthRatio = foregroundBounds.Width / (float)scopeRect.Width;
        var heightRatio = foregroundBounds.Height / (float)scopeRect.Height;
        var aspectRatio = foregroundBounds.Width / (float)Math.Max(1, foregroundBounds.Height);
        // Fill is the share of nonzero pixels inside the foreground box, counted over the whole
        // mask. The mask is scope-sized and the box encloses all nonzero pixels, so every counted
        // pixel lies inside it.
        var boundsFill = Cv2.CountNonZero(binaryMask) / Math.Max(1f, foregroundBounds.Width * foregroundBounds.Height);
        // For example, a 300x120 foreground in a 500x300 scope gives width ratio 0.6, height ratio
        // 0.4 and aspect 2.5, which passes when fill is at least 0.08.
        if (widthRatio < 0.085f
            || heightRatio < 0.08f
            || heightRatio > 0.92f
            || aspectRatio < 0.4f
            || boundsFill < 0.08f)
        {
            return false;
        }

        // The 4-pixel padding is clipped to the scope. With the numbers above and a fill of 0.5,
        // the score is 0.156 + 0.18 + 0.09 + 0.18 = 0.606, so confidence hits the 0.95 cap.
        var paddedBounds = InflateRect(
            foregroundBounds,
            new OpenCvSharp.Rect(0, 0, scopeRect.Width, scopeRect.Height),
            horizontalPadding: 4,
            verticalPadding: 4);

        // The id prefix and the "text-block" label are shared with clustered text. Only the source
        // and the foregroundPolarity attribute tell them apart.
        candidate = new FrameOutlinePrototypeVisualFrameCandidate(
            $"frame-vision-text-{nextSyntheticId++:D3}",
            new Int32Rect(
                scopeRect.X + paddedBounds.X,
                scopeRect.Y + paddedBounds.Y,
                paddedBounds.Width,
                paddedBounds.Height),
            Kind: "text-block",
            Label: "Text block",
            Confidence: ScoreToConfidence(
                (widthRatio * 0.26f)
                + Math.Min(0.26f, heightRatio * 0.45f)
                + (boundsFill * 0.18f)
                + 0.18f),
            Source: "synthetic-text-foreground-box",
            ParentFrameId: scope.ParentFrameId,
            Depth: scope.ParentDepth + 1,
            ScopeKind: scope.ScopeKind,
            Attributes: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = scope.ScopeKind,
                ["foregroundPolarity"] = "scope-box"
            });
        return true;
    }

    /// <summary>
    /// Bounds are scope-local and already padded by 2 pixels. contourArea is the summed contour
    /// area, which can exceed the padded box only if merged boxes overlap.
    /// </summary>
    private static bool TryCreateForegroundObjectCandidate(
        OpenCvSharp.Rect bounds,
        float contourArea,
        int componentCount,
        SearchScope scope,
        OpenCvSharp.Rect scopeRect,
        ref int nextSyntheticId,
        out FrameOutlinePrototypeVisualFrameCandidate? candidate)
    {
        candidate = null;

        // For example, a 60x40 component in a 500x400 scope gives area ratio 0.012. A contour area
        // of 1800 gives fill 0.75, and the confidence is 0.45 + 0.024 + 0.26 + 0.04 + 0.12 =
        // 0.894.
        var areaRatio = (bounds.Width * bounds.Height) / Math.Max(1f, scopeRect.Width * scopeRect.Height);
        var fillRatio = contourArea / Math.Max(1f, bounds.Width * bounds.Height);
        // Edge touches are counted against the scope, not the image, with a 2-pixel tolerance.
        var edgeTouches = CountRectEdgeTouches(bounds, scopeRect.Width, scopeRect.Height);
        // Foreground objects must cover 0.1% to 20% of the scope and touch at most one scope edge,
        // within 2 pixels.
        if (areaRatio < 0.001f || areaRatio > 0.2f || fillRatio < 0.04f || edgeTouches > 1)
        {
            return false;
        }

        // The id counter advances only when a candidate is produced, so rejected components
        // consume no ids.
        candidate = new FrameOutlinePrototypeVisualFrameCandidate(
            $"frame-vision-foreground-{nextSyntheticId++:D3}",
            new Int32Rect(
                scopeRect.X + bounds.X,
                scopeRect.Y + bounds.Y,
                bounds.Width,
                bounds.Height),
            Kind: "element",
            Label: "Element",
            Confidence: ScoreToConfidence(
                Math.Min(0.28f, areaRatio * 2f)
                + Math.Min(0.26f, fillRatio * 0.45f)
                + Math.Min(0.18f, componentCount * 0.04f)
                + 0.12f),
            Source: "synthetic-foreground-object",
            ParentFrameId: scope.ParentFrameId,
            Depth: scope.ParentDepth + 1,
            ScopeKind: scope.ScopeKind,
            Attributes: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = scope.ScopeKind,
                ["componentCount"] = componentCount.ToString(CultureInfo.InvariantCulture)
            });
        return true;
    }

    /// <summary>
    /// Text lines are merged until no line can be added. Each pass re-tests every unvisited line
    /// against the grown bounds, so the cost is quadratic.
    /// </summary>
    private static IReadOnlyList<TextBlockCluster> BuildTextBlockClusters(
        IReadOnlyList<OpenCvSharp.Rect> lineRects,
        OpenCvSharp.Rect scopeRect)
    {
        // An empty input returns an empty list, so Union is never called with no rects.
        if (lineRects.Count == 0)
        {
            return Array.Empty<TextBlockCluster>();
        }

        // Lines are ordered top to bottom, so each cluster is seeded by its topmost line.
        var ordered = lineRects
            .OrderBy(rect => rect.Y)
            .ThenBy(rect => rect.X)
            .ToArray();
        // The visited flags are shared across all seeds, so each line ends up in exactly one
        // cluster.
        var visited = new bool[ordered.Length];
        var clusters = new List<TextBlockCluster>();

        for (var startIndex = 0; startIndex < ordered.Length; startIndex++)
        {
            if (visited[startIndex])
            {
                continue;
            }

            var cluster = new List<OpenCvSharp.Rect> { ordered[startIndex] };
            visited[startIndex] = true;
            // Passes repeat until one adds nothing, because each added line grows the cluster
            // bounds and can make an earlier-rejected line mergeable.
            var changed = true;
            while (changed)
            {
                changed = false;
                // The bounds are fixed for the whole pass, while the cluster list passed to
                // ShouldMergeTextLine grows during it. Lines added mid-pass change the median
                // height and width but not the gap and overlap geometry until the next pass.
                var currentBounds = Union(cluster);
                for (var candidateIndex = 0; candidateIndex < ordered.Length; candidateIndex++)
                {
                    if (visited[candidateIndex])
                    {
                        continue;
                    }

                    var candidate = ordered[candidateIndex];
                    if (!ShouldMergeTextLine(cluster, currentBounds, candidate, scopeRect))
                    {
                        continue;
                    }

                    cluster.Add(candidate);
                    visited[candidateIndex] = true;
                    changed = true;
                }
            }

            var clusterBounds = Union(cluster);
            // The sum of line box areas becomes the density numerator for the text-block filter
            // and confidence.
            var totalArea = cluster.Sum(rect => rect.Width * rect.Height);
            clusters.Add(new TextBlockCluster(clusterBounds, cluster.Count, totalArea));
        }

        return clusters;
    }

    private static bool ShouldMergeTextLine(
        IReadOnlyList<OpenCvSharp.Rect> clusterRects,
        OpenCvSharp.Rect clusterBounds,
        OpenCvSharp.Rect candidate,
        OpenCvSharp.Rect scopeRect)
    {
        // The median line height drives both the gap limit and the tight-gap shortcut at the end.
        var medianLineHeight = ResolveTypicalLineHeight(clusterRects, clusterBounds);
        // The allowed vertical gap is the smaller of 2.6 line heights and a padding limit. For a
        // 16-pixel line height in a 500-pixel scope: min(max(18, 15), max(12, 42)) = 18.
        var maxVerticalGap = Math.Max(12, (int)Math.Round(medianLineHeight * 2.6d));
        var maxPaddingGap = Math.Max(18, (int)Math.Round(scopeRect.Height * 0.03d));
        var allowedVerticalGap = Math.Min(maxPaddingGap, maxVerticalGap);
        // A candidate that vertically overlaps the cluster bounds has a gap of 0.
        var verticalGap = candidate.Y > clusterBounds.Bottom
            ? candidate.Y - clusterBounds.Bottom
            : clusterBounds.Y > candidate.Bottom
                ? clusterBounds.Y - candidate.Bottom
                : 0;
        if (verticalGap > allowedVerticalGap)
        {
            return false;
        }

        var overlapLeft = Math.Max(clusterBounds.X, candidate.X);
        var overlapRight = Math.Min(clusterBounds.Right, candidate.Right);
        // Overlap is measured against the narrower of the two. For example, a cluster spanning x 0
        // to 200 and a candidate spanning 150 to 350 overlap by 50 / 200 = 0.25.
        var horizontalOverlapRatio = Math.Max(0, overlapRight - overlapLeft)
            / (float)Math.Max(1, Math.Min(clusterBounds.Width, candidate.Width));
        var startDelta = Math.Abs(clusterBounds.X - candidate.X);
        var leftAlignmentBudget = Math.Max(18, (int)Math.Round(scopeRect.Width * 0.08d));
        // Lines that barely overlap are still merged when their left edges are within max(18, 8%
        // of the scope width).
        if (horizontalOverlapRatio < 0.35f && startDelta > leftAlignmentBudget)
        {
            return false;
        }

        // A line narrower than 35% of the cluster needs at least 55% overlap. A 100-pixel line
        // under a 400-pixel cluster (0.25) with 0.4 overlap is rejected.
        if (((float)candidate.Width / Math.Max(1, clusterBounds.Width)) < 0.35f && horizontalOverlapRatio < 0.55f)
        {
            return false;
        }

        var medianWidth = ResolveMedianWidth(clusterRects, clusterBounds.Width);
        // The ratio is always at least 1. A median of 200 and a candidate of 120 give about 1.67,
        // which is within 1.9.
        var candidateWidthRatio = Math.Max(medianWidth, candidate.Width) / Math.Max(1f, Math.Min(medianWidth, candidate.Width));
        // Any one of these passes: a tight vertical gap, similar width to the median line, or
        // strong horizontal overlap.
        return verticalGap <= Math.Max(10, medianLineHeight)
            || candidateWidthRatio <= 1.9f
            || horizontalOverlapRatio >= 0.82f;
    }

    /// <summary>
    /// Falls back to the cluster bounds height for an empty list. BuildTextBlockClusters always
    /// passes at least the seed line.
    /// </summary>
    private static int ResolveTypicalLineHeight(IReadOnlyList<OpenCvSharp.Rect> clusterRects, OpenCvSharp.Rect clusterBounds)
    {
        if (clusterRects.Count == 0)
        {
            return Math.Max(1, clusterBounds.Height);
        }

        var heights = clusterRects.Select(rect => rect.Height).OrderBy(height => height).ToArray();
        // For an even count this picks the upper of the two middle values.
        return heights[heights.Length / 2];
    }

    /// <summary>
    /// Picks the upper middle width for even counts, as with line height, and falls back to the
    /// given width when the list is empty.
    /// </summary>
    private static float ResolveMedianWidth(IReadOnlyList<OpenCvSharp.Rect> clusterRects, int fallbackWidth)
    {
        if (clusterRects.Count == 0)
        {
            return Math.Max(1, fallbackWidth);
        }

        var widths = clusterRects.Select(rect => rect.Width).OrderBy(width => width).ToArray();
        return widths[widths.Length / 2];
    }

    private static OpenCvSharp.Rect Union(IReadOnlyList<OpenCvSharp.Rect> rects)
    {
        // Callers must pass a non-empty list, because Min and Max throw on an empty sequence.
        var left = rects.Min(rect => rect.X);
        var top = rects.Min(rect => rect.Y);
        var right = rects.Max(rect => rect.Right);
        var bottom = rects.Max(rect => rect.Bottom);
        // Max(1, …) keeps the union at least 1x1.
        return new OpenCvSharp.Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Uses the same fixed-point merging as the text clusters, but orders components left to right
    /// and then top to bottom. A cluster of one component is still returned, and the caller skips
    /// it.
    /// </summary>
    private static IReadOnlyList<ForegroundObjectCluster> BuildForegroundObjectClusters(
        IReadOnlyList<ForegroundObjectComponent> components,
        int clusterGapPixels,
        float maxMergeAreaMultiplier)
    {
        if (components.Count == 0)
        {
            return Array.Empty<ForegroundObjectCluster>();
        }

        var ordered = components
            .OrderBy(component => component.Bounds.X)
            .ThenBy(component => component.Bounds.Y)
            .ToArray();
        var visited = new bool[ordered.Length];
        var clusters = new List<ForegroundObjectCluster>();

        for (var startIndex = 0; startIndex < ordered.Length; startIndex++)
        {
            if (visited[startIndex])
            {
                continue;
            }

            var group = new List<ForegroundObjectComponent> { ordered[startIndex] };
            visited[startIndex] = true;
            var changed = true;
            while (changed)
            {
                changed = false;
                // Bounds and area are recomputed only at the start of each pass, like the text
                // clustering.
                var currentBounds = Union(group.Select(component => component.Bounds).ToArray());
                // The area sums the padded component box areas, which the merge test compares
                // against the merged bounding box.
                var currentArea = group.Sum(component => component.Bounds.Width * component.Bounds.Height);
                for (var candidateIndex = 0; candidateIndex < ordered.Length; candidateIndex++)
                {
                    if (visited[candidateIndex])
                    {
                        continue;
                    }

                    var candidate = ordered[candidateIndex];
                    if (!ShouldMergeForegroundObject(
                        currentBounds,
                        candidate.Bounds,
                        clusterGapPixels,
                        currentArea,
                        maxMergeAreaMultiplier))
                    {
                        continue;
                    }

                    group.Add(candidate);
                    visited[candidateIndex] = true;
                    changed = true;
                }
            }

            var clusterBounds = Union(group.Select(component => component.Bounds).ToArray());
            // The contour areas are summed separately and passed on as the fill numerator for the
            // cluster candidate.
            var totalContourArea = group.Sum(component => component.Area);
            clusters.Add(new ForegroundObjectCluster(clusterBounds, group.Count, totalContourArea));
        }

        return clusters;
    }

    private static bool ShouldMergeForegroundObject(
        OpenCvSharp.Rect clusterBounds,
        OpenCvSharp.Rect candidate,
        int clusterGapPixels,
        float currentClusterArea,
        float maxMergeAreaMultiplier)
    {
        var expandedBounds = new OpenCvSharp.Rect(
            clusterBounds.X - clusterGapPixels,
            clusterBounds.Y - clusterGapPixels,
            clusterBounds.Width + (clusterGapPixels * 2),
            clusterBounds.Height + (clusterGapPixels * 2));
        // Comparisons are inclusive. With a cluster right edge of 100 and a gap of 24, the
        // expanded right edge is 124 and a candidate starting at x = 124 still qualifies.
        if (candidate.X <= expandedBounds.Right
            && candidate.Right >= expandedBounds.X
            && candidate.Y <= expandedBounds.Bottom
            && candidate.Bottom >= expandedBounds.Y)
        {
            var mergedBoundsForArea = Union([clusterBounds, candidate]);
            var mergedClusterArea = currentClusterArea + (candidate.Width * candidate.Height);
            var mergedObjectArea = mergedBoundsForArea.Width * mergedBoundsForArea.Height;
            // Compares bounding-box area with the summed box areas, not contour areas. For
            // example, two 10x10 parts 60 pixels apart give a 70x10 box: 700 / 200 = 3.5, which is
            // allowed.
            return mergedObjectArea / Math.Max(1f, mergedClusterArea) <= maxMergeAreaMultiplier;
        }

        // After the expanded-box test fails, a gap of more than clusterGapPixels on either axis
        // always rejects, so the branch below cannot add new merges.
        var horizontalGap = candidate.X > clusterBounds.Right
            ? candidate.X - clusterBounds.Right
            : clusterBounds.X > candidate.Right
                ? clusterBounds.X - candidate.Right
                : 0;
        var verticalGap = candidate.Y > clusterBounds.Bottom
            ? candidate.Y - clusterBounds.Bottom
            : clusterBounds.Y > candidate.Bottom
                ? clusterBounds.Y - candidate.Bottom
                : 0;
        if (horizontalGap > clusterGapPixels || verticalGap > clusterGapPixels)
        {
            return false;
        }

        var mergedBounds = Union([clusterBounds, candidate]);
        var nextClusterArea = currentClusterArea + (candidate.Width * candidate.Height);
        var mergedArea = mergedBounds.Width * mergedBounds.Height;
        return mergedArea / Math.Max(1f, nextClusterArea) <= maxMergeAreaMultiplier;
    }

    /// <summary>
    /// Padding is clipped to bounds, which callers pass as the scope-local rect (0, 0, width,
    /// height), so results stay inside the scope.
    /// </summary>
    private static OpenCvSharp.Rect InflateRect(OpenCvSharp.Rect rect, OpenCvSharp.Rect bounds, int horizontalPadding, int verticalPadding)
    {
        var left = Math.Max(bounds.X, rect.X - horizontalPadding);
        var top = Math.Max(bounds.Y, rect.Y - verticalPadding);
        var right = Math.Min(bounds.Right, rect.Right + horizontalPadding);
        var bottom = Math.Min(bounds.Bottom, rect.Bottom + verticalPadding);
        return new OpenCvSharp.Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// The body runs lazily as an iterator, and the full histogram pass happens when the caller
    /// first pulls a bin.
    /// </summary>
    private static IEnumerable<(Scalar Lower, Scalar Upper)> EnumerateDominantColorBins(Mat image, int maxBins)
    {
        var buckets = new Dictionary<int, int>();
        // Reads every pixel of the 3-channel region with At<Vec3b>. Item0 to Item2 are taken as
        // blue, green and red, the BGR layout produced by CreateColorImageMat.
        for (var row = 0; row < image.Rows; row++)
        {
            for (var column = 0; column < image.Cols; column++)
            {
                var pixel = image.At<Vec3b>(row, column);
                // Each channel is quantized into 24-level steps, giving 11 bins per channel
                // (0..10), and packed as r<<16 | g<<8 | b.
                var b = pixel.Item0 / 24;
                var g = pixel.Item1 / 24;
                var r = pixel.Item2 / 24;
                var key = (r << 16) | (g << 8) | b;
                buckets[key] = buckets.TryGetValue(key, out var count) ? count + 1 : 1;
            }
        }

        // Only the maxBins most populated bins are yielded, most frequent first.
        foreach (var entry in buckets.OrderByDescending(entry => entry.Value).Take(maxBins))
        {
            // The key is decoded back to each bin's lowest value. Bin 10 gives 240, and its upper
            // bound min(255, 275) becomes 255.
            var r = ((entry.Key >> 16) & 0xFF) * 24;
            var g = ((entry.Key >> 8) & 0xFF) * 24;
            var b = (entry.Key & 0xFF) * 24;
            // The range is asymmetric, from bin start minus 12 to plus 35. For bin 4 (96) that is
            // 84–131, which overlaps neighboring bins.
            yield return (
                new Scalar(
                    Math.Max(0, b - 12),
                    Math.Max(0, g - 12),
                    Math.Max(0, r - 12)),
                new Scalar(
                    Math.Min(255, b + 35),
                    Math.Min(255, g + 35),
                    Math.Min(255, r + 35)));
        }
    }

    /// <summary>
    /// A rect spanning the whole scope counts all 4 edges, so any object touching two opposite
    /// sides is rejected by the caller.
    /// </summary>
    private static int CountRectEdgeTouches(OpenCvSharp.Rect rect, int maxWidth, int maxHeight)
    {
        var touches = 0;
        if (rect.X <= 2)
        {
            touches++;
        }

        if (rect.Y <= 2)
        {
            touches++;
        }

        if (rect.Right >= maxWidth - 2)
        {
            touches++;
        }

        if (rect.Bottom >= maxHeight - 2)
        {
            touches++;
        }

        return touches;
    }

    /// <summary>
    /// On equal areas, left is taken as larger and right as smaller, and the check below returns
    /// false. For example, a 100x100 box inside 120x120 gives ratio 1.44 and qualifies, but inside
    /// 150x150 the ratio of 2.25 exceeds 1.85.
    /// </summary>
    private static bool IsNearDuplicateByContainment(Int32Rect left, Int32Rect right)
    {
        var larger = Area(left) >= Area(right) ? left : right;
        var smaller = Area(left) >= Area(right) ? right : left;
        if (Area(larger) <= Area(smaller))
        {
            return false;
        }

        var intersectionLeft = Math.Max(larger.X, smaller.X);
        var intersectionTop = Math.Max(larger.Y, smaller.Y);
        var intersectionRight = Math.Min(larger.X + larger.Width, smaller.X + smaller.Width);
        var intersectionBottom = Math.Min(larger.Y + larger.Height, smaller.Y + smaller.Height);
        var intersectionWidth = Math.Max(0, intersectionRight - intersectionLeft);
        var intersectionHeight = Math.Max(0, intersectionBottom - intersectionTop);
        var overlapRatio = (intersectionWidth * intersectionHeight) / Math.Max(1f, Area(smaller));
        var areaRatio = Area(larger) / Math.Max(1f, Area(smaller));

        // This is a looser containment test than in selection: at least 90% overlap and an area
        // ratio of 1.18–1.85.
        return overlapRatio >= 0.9f && areaRatio >= 1.18f && areaRatio <= 1.85f;
    }

    /// <summary>
    /// Standard intersection over union. Disjoint boxes give 0 and identical non-empty boxes give
    /// 1.
    /// </summary>
    private static float ComputeIoU(Int32Rect left, Int32Rect right)
    {
        var intersectionLeft = Math.Max(left.X, right.X);
        var intersectionTop = Math.Max(left.Y, right.Y);
        var intersectionRight = Math.Min(left.X + left.Width, right.X + right.Width);
        var intersectionBottom = Math.Min(left.Y + left.Height, right.Y + right.Height);
        var intersectionWidth = Math.Max(0, intersectionRight - intersectionLeft);
        var intersectionHeight = Math.Max(0, intersectionBottom - intersectionTop);
        var intersectionArea = intersectionWidth * intersectionHeight;
        var unionArea = (Area(left) + Area(right)) - intersectionArea;
        // When both areas are zero the result is 0, avoiding division by zero.
        return unionArea <= 0f ? 0f : intersectionArea / unionArea;
    }

    private static float Area(Int32Rect rect) => rect.Width * rect.Height;

    /// <summary>
    /// Uses the same 2-pixel edge tolerance as CountRectEdgeTouches, but on image coordinates with
    /// Int32Rect.
    /// </summary>
    private static int CountEdgeTouches(Int32Rect bounds, int imageWidth, int imageHeight)
    {
        var touches = 0;
        if (bounds.X <= 2)
        {
            touches++;
        }

        if (bounds.Y <= 2)
        {
            touches++;
        }

        if ((bounds.X + bounds.Width) >= (imageWidth - 2))
        {
            touches++;
        }

        if ((bounds.Y + bounds.Height) >= (imageHeight - 2))
        {
            touches++;
        }

        return touches;
    }

    /// <summary>
    /// The distance is normalized by half the image diagonal. In a 1000x800 image, a center at
    /// (900, 700) gives dx 400, dy 300, distance 500, and about 500 / 640.3 = 0.78.
    /// </summary>
    private static float ComputeNormalizedCenterDistance(float centerX, float centerY, int imageWidth, int imageHeight)
    {
        var dx = centerX - (imageWidth / 2f);
        var dy = centerY - (imageHeight / 2f);
        var distance = Math.Sqrt((dx * dx) + (dy * dy));
        var maxDistance = Math.Sqrt((imageWidth * imageWidth) + (imageHeight * imageHeight)) / 2d;
        return maxDistance <= 0d ? 0f : (float)(distance / maxDistance);
    }

    /// <summary>
    /// A score of 0 maps to 0.45, and any score of 0.5 or more maps to the 0.95 cap.
    /// </summary>
    private static float ScoreToConfidence(float score) => Math.Clamp(0.45f + score, 0.45f, 0.95f);

    /// <summary>
    /// OpenCV structuring kernels are kept odd-sized so they have a center pixel. For example, 98
    /// becomes 99.
    /// </summary>
    private static int MakeOdd(int value) => value % 2 == 0 ? value + 1 : value;

    /// <summary>
    /// Builds a 256-bin histogram over the rectangle in the row-major grayscale buffer. Callers
    /// must keep the rectangle inside the image, since indices are not checked against bounds.
    /// </summary>
    private static int ComputeOtsuThreshold(byte[] grayscale, int imageWidth, int x, int y, int width, int height)
    {
        var histogram = new int[256];
        for (var row = 0; row < height; row++)
        {
            var rowOffset = (y + row) * imageWidth;
            for (var column = 0; column < width; column++)
            {
                histogram[grayscale[rowOffset + x + column]]++;
            }
        }

        var total = width * height;
        if (total <= 0)
        {
            // An empty region falls back to a mid-gray threshold of 127.
            return 127;
        }

        long sum = 0;
        for (var value = 0; value < histogram.Length; value++)
        {
            sum += value * (long)histogram[value];
        }

        var backgroundWeight = 0;
        long backgroundSum = 0;
        // If every pixel has the same value, the loop breaks when the foreground weight reaches 0,
        // before any variance is computed, and 127 is returned.
        var maxBetweenVariance = double.MinValue;
        var threshold = 127;
        for (var value = 0; value < histogram.Length; value++)
        {
            backgroundWeight += histogram[value];
            if (backgroundWeight == 0)
            {
                continue;
            }

            var foregroundWeight = total - backgroundWeight;
            if (foregroundWeight == 0)
            {
                break;
            }

            // The background sum is only added after both weight checks pass. Bins skipped at zero
            // background weight hold no pixels, so nothing is lost.
            backgroundSum += value * (long)histogram[value];
            var backgroundMean = backgroundSum / (double)backgroundWeight;
            var foregroundMean = (sum - backgroundSum) / (double)foregroundWeight;
            var meanDelta = backgroundMean - foregroundMean;
            // Otsu between-class variance: w_b·w_f·(μ_b − μ_f)². The threshold is the gray value
            // that maximizes it.
            var betweenVariance = (double)backgroundWeight * foregroundWeight * meanDelta * meanDelta;
            // A strict comparison keeps the lowest gray value among equal maxima.
            if (betweenVariance > maxBetweenVariance)
            {
                maxBetweenVariance = betweenVariance;
                threshold = value;
            }
        }

        return threshold;
    }

    private static bool TryResolveForegroundPolarity(
        byte[] grayscale,
        int imageWidth,
        int x,
        int y,
        int width,
        int height,
        int threshold,
        out bool darkOnLight)
    {
        // darkOnLight is set before any early return, so callers see true whenever the result is
        // false.
        darkOnLight = true;
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        var darkCount = 0;
        var brightCount = 0;
        for (var row = 0; row < height; row++)
        {
            var rowOffset = (y + row) * imageWidth;
            for (var column = 0; column < width; column++)
            {
                var value = grayscale[rowOffset + x + column];
                // Pixels at or below the threshold count as dark, matching the background class of
                // the Otsu split.
                if (value <= threshold)
                {
                    darkCount++;
                }
                else
                {
                    brightCount++;
                }
            }
        }

        if (darkCount == 0 && brightCount == 0)
        {
            return false;
        }

        // The minority side is treated as foreground. Ties count as dark-on-light.
        darkOnLight = darkCount <= brightCount;
        return true;
    }

    private static bool IsForeground(byte value, int threshold, bool darkOnLight)
    {
        // For light-on-dark, a value equal to the threshold also counts as foreground, while
        // TryResolveForegroundPolarity counted it as dark.
        return darkOnLight ? value <= threshold : value >= threshold;
    }
}
