/*
 * Finds polygon outlines for rectangular frame candidates on a WPF bitmap. Extract filters and
 * ranks the frames by kind, size and share of the image, and converts the image once to a BGR Mat.
 * For each frame it crops a padded region and tries the backends its kind allows, in order: the
 * frame rectangle itself ("framebox"), OpenCV GrabCut, or a box-guided search over several
 * classical masks. Each mask is thresholded, cleaned, reduced to its largest external contour,
 * simplified, smoothed and measured against the input box; ShouldShortCircuit may stop the backend
 * loop early. Among accepted evaluations the one with the lowest quality distance wins, with
 * near-ties going to fewer points. Points are shifted back to image coordinates, and a frame that
 * throws is logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dallario.Models;
using OpenCvSharp;
using Point = OpenCvSharp.Point;
using Rect = OpenCvSharp.Rect;
using Size = OpenCvSharp.Size;

namespace Dallario.Services;

internal sealed class FrameOutlinePrototypeVisualOutlineExtractionService
{
    /// <summary>
    /// Backend identifiers. ResolveBackends lists them per kind in trial order,
    /// TryExtractAcceptedOutline dispatches on them with exact matches, and the winning identifier
    /// is copied into the output candidate.
    /// </summary>
    private const string FrameBoxBackend = "framebox";
    private const string BoxGuidedBackend = "boxguided";
    private const string GrabCutBackend = "grabcut";
    /// <summary>
    /// Pixels added on every side of the frame bounds when cropping; CreateCropPlan clamps the
    /// padded rectangle to the image edges.
    /// </summary>
    private const int DefaultPadding = 30;
    /// <summary>
    /// Cap on work items kept after sorting; frames ranked lower are dropped for this call, not
    /// deferred.
    /// </summary>
    private const int MaxOutlineFrames = 16;
    /// <summary>
    /// Frames narrower or shorter than 18 px are not outlined at all.
    /// </summary>
    private const int MinOutlineFrameWidth = 18;
    private const int MinOutlineFrameHeight = 18;
    /// <summary>
    /// Frames covering more than 62% of the image area are skipped. Example: a 900x600 frame on a
    /// 1000x800 image gives 540000 / 800000 = 0.675, so it is excluded.
    /// </summary>
    private const double MaxOutlineFrameAreaRatio = 0.62d;
    /// <summary>
    /// CleanMask binarizes at 0.55 * 255 = 140.25, so only mask pixels of 141 or more survive;
    /// anti-aliased edge pixels of 140 or lower are dropped.
    /// </summary>
    private const float Threshold = 0.55f;
    /// <summary>
    /// Kernel sizes for the closing and opening steps in CleanMask; KernelSize turns an even value
    /// into the next odd one.
    /// </summary>
    private const int MorphologyClose = 5;
    private const int MorphologyOpen = 3;
    private const bool KeepLargestComponent = true;
    /// <summary>
    /// ApproxPolyDP tolerance as a fraction of contour perimeter. Example: a perimeter of 800 px
    /// gives epsilon 4.8 px; anything under about 167 px uses the 1 px minimum.
    /// </summary>
    private const float ContourSimplification = 0.006f;
    /// <summary>
    /// Each smoothing pass doubles the point count, so 10 simplified points become 40 after two
    /// passes.
    /// </summary>
    private const int SmoothIterations = 2;
    private const int OutlineOffset = 4;
    /// <summary>
    /// Iteration count handed to Cv2.GrabCut; each iteration re-estimates the colour models and
    /// relabels the mask.
    /// </summary>
    private const int GrabCutIterations = 5;
    /// <summary>
    /// Box-guided masks are computed on a copy whose longer side is at most 600 px. Example: a
    /// 1200x800 crop is worked at 600x400 and the mask is scaled back.
    /// </summary>
    private const int BoxGuidedMaxWorkingSide = 600;
    /// <summary>
    /// Label values of the OpenCV GrabCut mask: definite background, definite foreground, probable
    /// background and probable foreground, in that numeric order.
    /// </summary>
    private const byte GrabCutBackground = 0;
    private const byte GrabCutForeground = 1;
    private const byte GrabCutProbableBackground = 2;
    private const byte GrabCutProbableForeground = 3;

    /// <summary>
    /// Throws on null arguments. When no frame qualifies it returns the shared Empty result before
    /// any pixel conversion. The result reports how many eligible frames were tried (at most 16)
    /// and how many produced an accepted outline.
    /// </summary>
    public FrameOutlinePrototypeVisualOutlineExtractionResult Extract(
        BitmapSource image,
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> frames)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(frames);

        // Eligibility uses the image's pixel size, so bounds must be in the same pixel space as
        // the bitmap.
        IReadOnlyList<OutlineWorkItem> workItems = BuildEligibleWorkItems(frames, image.PixelWidth, image.PixelHeight);
        if (workItems.Count == 0)
        {
            return FrameOutlinePrototypeVisualOutlineExtractionResult.Empty;
        }

        // EnsureBgra32 converts only when needed. The BGR Mat built next is shared by every work
        // item; each crop is a submatrix view into it.
        BitmapSource convertedImage = EnsureBgra32(image);
        using Mat colorImage = CreateColorImageMat(convertedImage);

        List<FrameOutlinePrototypeVisualOutlineCandidate> candidates = new(workItems.Count);
        // Work items are processed in their ranked order, and candidates keep that order.
        foreach (OutlineWorkItem workItem in workItems)
        {
            // Each frame is isolated: an exception from OpenCV or the scoring code is logged and
            // only that frame is lost.
            try
            {
                FrameOutlinePrototypeVisualOutlineCandidate? candidate = TryExtractAcceptedOutline(colorImage, workItem);
                if (candidate is not null)
                {
                    candidates.Add(candidate);
                }
            }
            catch (Exception ex)
            {
                RunLog.Error(
                    "FrameOutlinePrototypeVisualOutlineExtractionService",
                    $"Generating a bounded outline for frame '{workItem.Frame.FrameId}' failed. Continuing with the remaining outline-eligible frames.",
                    ex);
            }
        }

        // The first count is the eligible work-item count, not the number of input frames.
        return new FrameOutlinePrototypeVisualOutlineExtractionResult(
            workItems.Count,
            candidates.Count,
            candidates);
    }

    /// <summary>
    /// Keeps frames whose kind has backends, that are at least 18x18 px and at most 62% of the
    /// image area. It then sorts by kind priority (person first), higher confidence, smaller area
    /// share, and ordinal frame id so the order is fully deterministic, and takes the first 16.
    /// </summary>
    private static IReadOnlyList<OutlineWorkItem> BuildEligibleWorkItems(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> frames,
        int imageWidth,
        int imageHeight)
    {
        // The one-pixel floor keeps a zero-sized image from dividing by zero; every frame then
        // fails the area check.
        double imageArea = Math.Max(1d, (double)imageWidth * imageHeight);

        return frames
            .Select(frame =>
            {
                // Kinds without a backend list, including null kind hints, are filtered here, so
                // ResolvePriority never sees them.
                IReadOnlyList<string> backends = ResolveBackends(frame);
                if (backends.Count == 0)
                {
                    return null;
                }

                if (frame.Bounds.Width < MinOutlineFrameWidth || frame.Bounds.Height < MinOutlineFrameHeight)
                {
                    return null;
                }

                // Example: a 300x200 frame on a 1000x800 image gives 60000 / 800000 = 0.075.
                double areaRatio = ((double)frame.Bounds.Width * frame.Bounds.Height) / imageArea;
                if (areaRatio > MaxOutlineFrameAreaRatio)
                {
                    return null;
                }

                return new OutlineWorkItem(frame, ResolvePriority(frame), backends, areaRatio);
            })
            .Where(item => item is not null)
            .Select(item => item!)
            .OrderBy(item => item.Priority)
            .ThenByDescending(item => item.Frame.Confidence)
            .ThenBy(item => item.AreaRatio)
            .ThenBy(item => item.Frame.FrameId, StringComparer.Ordinal)
            .Take(MaxOutlineFrames)
            .ToArray();
    }

    /// <summary>
    /// Array order is the order backends are tried, which matters because ShouldShortCircuit can
    /// end the loop after an earlier backend. Example: a "card" tries boxguided, then grabcut, then
    /// framebox; a "button" only gets the plain rectangle. Unknown kinds get an empty list and are
    /// excluded from work.
    /// </summary>
    private static IReadOnlyList<string> ResolveBackends(FrameOutlinePrototypeVisualFrameCandidate frame)
    {
        string? kind = ResolveKindHint(frame);
        if (kind is null)
        {
            return Array.Empty<string>();
        }

        return kind switch
        {
            "text-block" or "button" => new[] { FrameBoxBackend },
            "person" or "product" or "image-block" or "image" or "element" => new[] { GrabCutBackend, BoxGuidedBackend },
            "card" or "panel" => new[] { BoxGuidedBackend, GrabCutBackend, FrameBoxBackend },
            "sidebar" or "toolbar" => new[] { BoxGuidedBackend, FrameBoxBackend },
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Lower numbers sort first in BuildEligibleWorkItems, so people and products win slots under
    /// the 16-frame cap over cards and toolbars.
    /// </summary>
    private static int ResolvePriority(FrameOutlinePrototypeVisualFrameCandidate frame)
    {
        return ResolveKindHint(frame) switch
        {
            "person" => 0,
            "product" => 1,
            "image-block" => 2,
            "image" => 3,
            "element" => 4,
            "text-block" => 5,
            "button" => 6,
            "card" => 7,
            "panel" => 8,
            "sidebar" => 9,
            "toolbar" => 10,
            _ => 99,
        };
    }

    /// <summary>
    /// Normalizes the kind by trimming and lower-casing, and maps layout-container kinds to null so
    /// they are never outlined. Every other string passes through unchanged, and the switches
    /// elsewhere decide whether it is known.
    /// </summary>
    private static string? ResolveKindHint(FrameOutlinePrototypeVisualFrameCandidate frame)
    {
        string kind = frame.Kind.Trim().ToLowerInvariant();
        return kind switch
        {
            "window" or "header" or "dialog-body" or "row-region" or "column-region" or "panel-region" => null,
            _ => kind,
        };
    }

    /// <summary>
    /// Crops around the frame, runs its backends until one short-circuits or all are tried, selects
    /// the best evaluation and turns it into a candidate. Returns null when the crop is degenerate,
    /// no backend produced a contour, nothing was accepted, or the outline's bounds are 1 px or
    /// less on a side.
    /// </summary>
    private static FrameOutlinePrototypeVisualOutlineCandidate? TryExtractAcceptedOutline(Mat image, OutlineWorkItem workItem)
    {
        // CropRect is in image coordinates; LocalBox is the frame rectangle relative to the crop's
        // top-left corner.
        CropPlan cropPlan = CreateCropPlan(image.Width, image.Height, workItem.Frame.Bounds, DefaultPadding);
        // CreateCropPlan never returns a size below 1, so this catches frames lying almost
        // entirely outside the image.
        if (cropPlan.CropRect.Width <= 1 || cropPlan.CropRect.Height <= 1)
        {
            return null;
        }

        using Mat crop = new(image, cropPlan.CropRect);
        // Only evaluations that produced an outline are collected; backends that return null leave
        // no entry.
        List<VisualOutlineBackendEvaluation> evaluations = new(workItem.Backends.Count);

        foreach (string backend in workItem.Backends)
        {
            // Framebox needs no pixels; the two mask backends share TryEvaluateMaskBackend and
            // differ only in the generator passed in.
            VisualOutlineBackendEvaluation? evaluation = backend switch
            {
                FrameBoxBackend => CreateFrameBoxEvaluation(workItem.Frame, cropPlan),
                GrabCutBackend => TryEvaluateMaskBackend(crop, cropPlan, workItem.Frame, GrabCutBackend, GenerateGrabCutMask),
                BoxGuidedBackend => TryEvaluateMaskBackend(crop, cropPlan, workItem.Frame, BoxGuidedBackend, GenerateBoxGuidedMask),
                _ => null,
            };

            if (evaluation is null)
            {
                continue;
            }

            evaluations.Add(evaluation);
            // The list passed in already contains this evaluation, so its count is the number of
            // successful evaluations so far.
            if (ShouldShortCircuit(workItem.Frame, evaluation, evaluations, workItem.Backends.Count))
            {
                break;
            }
        }

        if (evaluations.Count == 0)
        {
            return null;
        }

        // SelectBestEvaluation returns the lowest-distance evaluation even when none was accepted,
        // which is why acceptance is checked again here.
        VisualOutlineBackendEvaluation selectedEvaluation = SelectBestEvaluation(workItem.Frame, evaluations);
        if (!selectedEvaluation.Accepted)
        {
            return null;
        }

        // Confidence mixes frame confidence with outline fit and is capped at 0.99. Example:
        // confidence 0.8, coverage 0.95 and IoU 0.9 give 0.52 + 0.19 + 0.135 = 0.845. A framebox
        // result always scores 0.65 * confidence + 0.35.
        double confidenceScore = Math.Clamp(
            (workItem.Frame.Confidence * 0.65d) +
            (selectedEvaluation.Metrics.ContourBoundingBoxCoverage * 0.20d) +
            (selectedEvaluation.Metrics.ContourBoundingBoxIoU * 0.15d),
            0d,
            0.99d);

        // Bounds come from the absolute points, floored and ceiled, because smoothed points can be
        // fractional.
        Int32Rect outlineBounds = ComputeBoundingBox(selectedEvaluation.AbsoluteOutlinePoints);
        if (outlineBounds.Width <= 1 || outlineBounds.Height <= 1)
        {
            return null;
        }

        // Candidate id and label are built from the frame id and the original, untrimmed Kind
        // string.
        return new FrameOutlinePrototypeVisualOutlineCandidate(
            $"outline-{workItem.Frame.FrameId}",
            workItem.Frame.FrameId,
            outlineBounds,
            selectedEvaluation.AbsoluteOutlinePoints,
            $"{workItem.Frame.Kind}-outline",
            selectedEvaluation.Backend,
            confidenceScore);
    }

    /// <summary>
    /// Runs one mask generator on the crop, cleans the mask, extracts the outline and measures it
    /// against the local box. Returns null when no contour is found or it has fewer than 4 points.
    /// Both the raw generator mask and the cleaned mask are disposed on exit; only points and
    /// numbers escape.
    /// </summary>
    private static VisualOutlineBackendEvaluation? TryEvaluateMaskBackend(
        Mat crop,
        CropPlan cropPlan,
        FrameOutlinePrototypeVisualFrameCandidate frame,
        string backend,
        Func<Mat, OutlineBox, OutlineMaskResult> generator)
    {
        using OutlineMaskResult rawResult = generator(crop, cropPlan.LocalBox);
        using Mat cleanMask = CleanMask(rawResult.ForegroundMask);
        // Outline points are in crop coordinates at this stage.
        OutlineExtractionResult? extraction = ExtractOutline(cleanMask);
        if (extraction is null || extraction.Points.Count < 4)
        {
            return null;
        }

        // Shifting by the crop origin puts points in image coordinates, the space the caller and
        // the result use.
        IReadOnlyList<CaptureOutlinePoint> absolutePoints = extraction.Points
            .Select(point => new CaptureOutlinePoint(
                point.X + cropPlan.CropRect.X,
                point.Y + cropPlan.CropRect.Y))
            .ToArray();

        // GrabCut results carry no Quality, so UsedFallbackBox is false for them; it is true only
        // when the box-guided path fell back to the plain rectangle.
        VisualOutlineMetrics metrics = CreateMetrics(
            cropPlan.LocalBox,
            extraction.OutlineBounds,
            extraction.ContourAreaPixels,
            crop.Width,
            crop.Height,
            rawResult.Quality?.UsedFallbackBox ?? false,
            extraction.Points);

        // Acceptance is decided here, per evaluation, from the frame's kind and these metrics.
        return new VisualOutlineBackendEvaluation(
            backend,
            metrics,
            absolutePoints,
            IsAccepted(frame, metrics));
    }

    /// <summary>
    /// Turns the frame rectangle itself into an evaluation with perfect IoU, coverage and area
    /// ratio and zero point cost, and always marks it accepted. Its quality distance is 0 unless
    /// the box touches three or more crop edges, and its point cost is below the 0.1 minimum any
    /// mask outline gets, so it usually wins selection.
    /// </summary>
    private static VisualOutlineBackendEvaluation CreateFrameBoxEvaluation(
        FrameOutlinePrototypeVisualFrameCandidate frame,
        CropPlan cropPlan)
    {
        // Right and Bottom are X + Width and Y + Height, so the corners sit on the box's exclusive
        // far edges.
        IReadOnlyList<CaptureOutlinePoint> localPoints = BuildRectangleOutline(cropPlan.LocalBox);
        IReadOnlyList<CaptureOutlinePoint> absolutePoints = localPoints
            .Select(point => new CaptureOutlinePoint(point.X + cropPlan.CropRect.X, point.Y + cropPlan.CropRect.Y))
            .ToArray();

        Rect localRect = cropPlan.LocalBox.ToRect();
        // Contour area is taken as the full box area because the outline is the box.
        double contourArea = (double)cropPlan.LocalBox.Width * cropPlan.LocalBox.Height;
        VisualOutlineMetrics metrics = new(
            ContourBoundingBoxIoU: 1d,
            ContourBoundingBoxCoverage: 1d,
            ContourAreaRatioToInputBox: 1d,
            ContourAreaRatioToCrop: contourArea / Math.Max(1d, (double)cropPlan.CropRect.Width * cropPlan.CropRect.Height),
            ContourCropEdgeTouchCount: CountTouchedCropEdges(localRect, cropPlan.CropRect.Width, cropPlan.CropRect.Height),
            UsedFallbackBox: false,
            PointCountCost: 0d);

        return new VisualOutlineBackendEvaluation(FrameBoxBackend, metrics, absolutePoints, Accepted: true);
    }

    /// <summary>
    /// Decides whether to stop trying further backends after one evaluation. It stops once as many
    /// evaluations exist as backends are configured; a rejected or fallback-box evaluation never
    /// stops it. An accepted framebox always stops it, and for grabcut and boxguided the outline
    /// must match the input box tightly by IoU, coverage, area ratio and edge contact.
    /// </summary>
    private static bool ShouldShortCircuit(
        FrameOutlinePrototypeVisualFrameCandidate frame,
        VisualOutlineBackendEvaluation evaluation,
        IReadOnlyList<VisualOutlineBackendEvaluation> completedEvaluations,
        int totalConfiguredBackends)
    {
        // When some backends returned null, this count never reaches the total and the loop simply
        // runs out.
        if (completedEvaluations.Count >= totalConfiguredBackends)
        {
            return true;
        }

        if (!evaluation.Accepted)
        {
            return false;
        }

        VisualOutlineMetrics metrics = evaluation.Metrics;
        if (metrics.UsedFallbackBox)
        {
            return false;
        }

        string? kindHint = ResolveKindHint(frame);
        if (evaluation.Backend.Equals(FrameBoxBackend, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (kindHint == "person" &&
            evaluation.Backend.Equals(GrabCutBackend, StringComparison.OrdinalIgnoreCase))
        {
            // The && clauses bind tighter than ||, so there are two alternative criteria: a tight
            // one allowing one crop-edge touch, or a slightly looser IoU that requires no edge
            // touch and at least 70% area.
            return metrics.ContourBoundingBoxIoU >= 0.9d &&
                   metrics.ContourBoundingBoxCoverage >= 0.96d &&
                   metrics.ContourAreaRatioToInputBox >= 0.55d &&
                   metrics.ContourAreaRatioToInputBox <= 0.90d &&
                   metrics.ContourCropEdgeTouchCount <= 1 ||
                   metrics.ContourBoundingBoxCoverage >= 0.95d &&
                   metrics.ContourAreaRatioToInputBox >= 0.7d &&
                   metrics.ContourAreaRatioToInputBox <= 0.90d &&
                   metrics.ContourCropEdgeTouchCount == 0 &&
                   metrics.ContourBoundingBoxIoU >= 0.82d;
        }

        if (evaluation.Backend.Equals(BoxGuidedBackend, StringComparison.OrdinalIgnoreCase))
        {
            // For cards and panels a box-guided result never ends the loop, so GrabCut and the
            // framebox rectangle also get evaluated and compete in selection.
            if (kindHint is "card" or "panel")
            {
                return false;
            }

            return metrics.ContourBoundingBoxIoU >= 0.95d &&
                   metrics.ContourBoundingBoxCoverage >= 0.95d &&
                   metrics.ContourAreaRatioToInputBox >= 0.88d &&
                   metrics.ContourAreaRatioToInputBox <= 1.05d &&
                   metrics.ContourCropEdgeTouchCount <= 1;
        }

        // Reached only by non-person GrabCut evaluations; any other backend name returns false.
        return evaluation.Backend.Equals(GrabCutBackend, StringComparison.OrdinalIgnoreCase) &&
               metrics.ContourBoundingBoxIoU >= 0.95d &&
               metrics.ContourBoundingBoxCoverage >= 0.95d &&
               metrics.ContourAreaRatioToInputBox >= 0.65d &&
               metrics.ContourAreaRatioToInputBox <= 1.05d &&
               metrics.ContourCropEdgeTouchCount <= 1;
    }

    /// <summary>
    /// Scores each evaluation with ComputeQualityDistance and sorts ascending; OrderBy is stable,
    /// so ties keep backend trial order. With nothing accepted, the overall best is returned for
    /// the caller to reject. Otherwise, among accepted evaluations within 0.03 of the best
    /// distance, the one with the lowest point cost wins. Example: boxguided at 0.10 with 80 points
    /// (cost 1.6) and grabcut at 0.12 with 40 points (cost 0.8) are both within 0.13, so grabcut is
    /// chosen.
    /// </summary>
    private static VisualOutlineBackendEvaluation SelectBestEvaluation(
        FrameOutlinePrototypeVisualFrameCandidate frame,
        IReadOnlyList<VisualOutlineBackendEvaluation> evaluations)
    {
        VisualOutlineBackendEvaluation[] scored = evaluations
            .Select(evaluation => evaluation with { QualityDistance = ComputeQualityDistance(evaluation.Metrics) })
        .OrderBy(evaluation => evaluation.QualityDistance)
            .ToArray();

        VisualOutlineBackendEvaluation[] accepted = scored
            .Where(evaluation => evaluation.Accepted)
            .ToArray();

        if (accepted.Length == 0)
        {
            return scored[0];
        }

        double bestDistance = accepted[0].QualityDistance;
        double threshold = bestDistance + 0.03d;
        return accepted
            .Where(evaluation => evaluation.QualityDistance <= threshold)
            .OrderBy(evaluation => evaluation.Metrics.PointCountCost)
            .ThenBy(evaluation => evaluation.QualityDistance)
            .First();
    }

    /// <summary>
    /// For text blocks and buttons a compact rectangular shape is accepted first, even when it came
    /// from the fallback box. Otherwise fallback shapes are rejected. So is an outline where both
    /// bounding coverage and IoU are under 0.72, or one touching three or more crop edges while
    /// larger than the box. A person outline touching two edges, larger than the box and covering
    /// over 95% of it is also rejected.
    /// </summary>
    private static bool IsAccepted(FrameOutlinePrototypeVisualFrameCandidate frame, VisualOutlineMetrics metrics)
    {
        string? kindHint = ResolveKindHint(frame);
        if (kindHint is "text-block" or "button")
        {
            if (IsCompactRectangularAcceptance(metrics))
            {
                return true;
            }
        }

        if (metrics.UsedFallbackBox)
        {
            return false;
        }

        if (metrics.ContourBoundingBoxCoverage < 0.72d &&
            metrics.ContourBoundingBoxIoU < 0.72d)
        {
            return false;
        }

        if (metrics.ContourCropEdgeTouchCount >= 3 &&
            metrics.ContourAreaRatioToInputBox > 1.02d)
        {
            return false;
        }

        if (kindHint == "person" &&
            metrics.ContourCropEdgeTouchCount >= 2 &&
            metrics.ContourAreaRatioToInputBox > 1.0d &&
            metrics.ContourBoundingBoxCoverage > 0.95d)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Loose acceptance for text blocks and buttons. More than one crop-edge touch rejects. A
    /// fallback rectangle passes with at least 95% coverage and an area ratio between 0.90 and
    /// 1.22. Any other shape needs an area ratio between 0.55 and 1.25 and either coverage or IoU
    /// of at least 0.58.
    /// </summary>
    private static bool IsCompactRectangularAcceptance(VisualOutlineMetrics metrics)
    {
        if (metrics.ContourCropEdgeTouchCount > 1)
        {
            return false;
        }

        if (metrics.UsedFallbackBox)
        {
            return metrics.ContourBoundingBoxCoverage >= 0.95d &&
                   metrics.ContourAreaRatioToInputBox >= 0.90d &&
                   metrics.ContourAreaRatioToInputBox <= 1.22d;
        }

        if (metrics.ContourAreaRatioToInputBox < 0.55d || metrics.ContourAreaRatioToInputBox > 1.25d)
        {
            return false;
        }

        return metrics.ContourBoundingBoxCoverage >= 0.58d ||
               metrics.ContourBoundingBoxIoU >= 0.58d;
    }

    /// <summary>
    /// Lower is better, and 0 is a perfect match to the input box. Outlines larger than the box
    /// cost 1.9 per unit of area difference, smaller ones 0.9. Example: area ratio 1.2, IoU 0.9,
    /// coverage 0.99, no edge touches, no fallback gives 0.38 + 0.1 + (0.01 + 0.2) = 0.69.
    /// </summary>
    private static double ComputeQualityDistance(VisualOutlineMetrics metrics)
    {
        double areaDistance = Math.Abs(1d - metrics.ContourAreaRatioToInputBox);
        double areaPenalty = metrics.ContourAreaRatioToInputBox > 1d
            ? areaDistance * 1.9d
            : areaDistance * 0.9d;
        double coveragePenalty = 1d - metrics.ContourBoundingBoxCoverage;
        // An outline much larger than the box that also covers all of it has probably swallowed
        // surrounding background, so near-full coverage earns an extra 0.2 instead of a reward.
        if (metrics.ContourAreaRatioToInputBox > 1.15d &&
            metrics.ContourBoundingBoxCoverage >= 0.98d)
        {
            coveragePenalty += 0.2d;
        }

        // Touching 3 edges adds 0.22 and touching all 4 adds 0.44; fewer touches add nothing.
        double edgePenalty = metrics.ContourCropEdgeTouchCount >= 3
            ? (metrics.ContourCropEdgeTouchCount - 2) * 0.22d
            : 0d;
        double fallbackPenalty = metrics.UsedFallbackBox ? 0.8d : 0d;

        return areaPenalty +
               (1d - metrics.ContourBoundingBoxIoU) +
               coveragePenalty +
               edgePenalty +
               fallbackPenalty;
    }

    /// <summary>
    /// Pads the frame by the padding on every side, clamps to the image, and expresses the frame
    /// relative to the crop. LocalBox keeps the frame's own size and is not clamped. Example: frame
    /// (10,50,100,80) in a 1000x800 image with padding 30 gives crop (0,20,140,140) and local box
    /// (10,30,100,80).
    /// </summary>
    private static CropPlan CreateCropPlan(int imageWidth, int imageHeight, Int32Rect frameBounds, int padding)
    {
        int left = Math.Max(0, frameBounds.X - padding);
        int top = Math.Max(0, frameBounds.Y - padding);
        int right = Math.Min(imageWidth, frameBounds.X + frameBounds.Width + padding);
        int bottom = Math.Min(imageHeight, frameBounds.Y + frameBounds.Height + padding);

        Rect cropRect = new(
            left,
            top,
            Math.Max(1, right - left),
            Math.Max(1, bottom - top));

        OutlineBox localBox = new(
            X: frameBounds.X - cropRect.X,
            Y: frameBounds.Y - cropRect.Y,
            Width: frameBounds.Width,
            Height: frameBounds.Height);

        return new CropPlan(cropRect, localBox);
    }

    /// <summary>
    /// Seeds a GrabCut label mask and runs GrabCut on the crop in mask-initialised mode. Later
    /// writes overwrite earlier ones. The whole crop starts as probable background and the box as
    /// probable foreground. Everything outside the box grown by 12% becomes definite background,
    /// and the grown box becomes probable foreground. An inner region inset 22% per side becomes
    /// definite foreground, and a crop border of up to 4 px is forced to definite background.
    /// Definite and probable foreground become 255 in the returned mask.
    /// </summary>
    private static OutlineMaskResult GenerateGrabCutMask(Mat crop, OutlineBox localBox)
    {
        using Mat grabCutMask = new(crop.Rows, crop.Cols, MatType.CV_8UC1, Scalar.All(GrabCutProbableBackground));
        Rect localRect = localBox.ToRect();

        using (Mat insideRegion = new(grabCutMask, localRect))
        {
            insideRegion.SetTo(Scalar.All(GrabCutProbableForeground));
        }

        // Example: a 100x80 box grows by 12 px horizontally and 10 px vertically on each side, at
        // least 2 px, clamped to the crop.
        Rect wideRect = ExpandRect(localRect, crop.Width, crop.Height, 0.12f);
        PaintOutsideRect(grabCutMask, wideRect, GrabCutBackground);
        using (Mat wideRegion = new(grabCutMask, wideRect))
        {
            wideRegion.SetTo(Scalar.All(GrabCutProbableForeground));
        }

        // Example: a 100x80 box insets by 22 and 18 px, leaving a 56x44 centre. Boxes too small
        // for an inset larger than 4x4 get no definite foreground.
        Rect insetRect = ShrinkRect(localRect, 0.22f);
        if (insetRect.Width > 4 && insetRect.Height > 4)
        {
            using Mat innerRegion = new(grabCutMask, insetRect);
            innerRegion.SetTo(Scalar.All(GrabCutForeground));
        }

        // Border width is at most 4 px and at most an eighth of the crop's smaller side; a crop
        // under 8 px on a side gets no forced border.
        int borderThickness = Math.Min(4, Math.Min(crop.Rows / 8, crop.Cols / 8));
        if (borderThickness > 0)
        {
            grabCutMask.RowRange(0, borderThickness).SetTo(Scalar.All(GrabCutBackground));
            grabCutMask.RowRange(crop.Rows - borderThickness, crop.Rows).SetTo(Scalar.All(GrabCutBackground));
            grabCutMask.ColRange(0, borderThickness).SetTo(Scalar.All(GrabCutBackground));
            grabCutMask.ColRange(crop.Cols - borderThickness, crop.Cols).SetTo(Scalar.All(GrabCutBackground));
        }

        using Mat bgModel = new(1, 65, MatType.CV_64FC1, Scalar.All(0));
        using Mat fgModel = new(1, 65, MatType.CV_64FC1, Scalar.All(0));
        // Runs in InitWithMask mode, so the labels above drive the result and the mask is
        // relabelled in place. The 1x65 double matrices are the colour model buffers OpenCV
        // requires.
        Cv2.GrabCut(
            crop,
            grabCutMask,
            localRect,
            bgModel,
            fgModel,
            GrabCutIterations,
            GrabCutModes.InitWithMask);

        // ToForegroundMask allocates a new binary Mat, so the label mask can be disposed when this
        // method returns.
        return new OutlineMaskResult(GrabCutBackend, ToForegroundMask(grabCutMask), null);
    }

    /// <summary>
    /// Runs the box-guided search on the crop directly when its longer side is at most 600 px.
    /// Otherwise it runs on a downscaled copy with a scaled box, and the mask is resized back to
    /// crop size. The returned Quality then describes the scaled image, but only UsedFallbackBox is
    /// read from it afterwards.
    /// </summary>
    private static OutlineMaskResult GenerateBoxGuidedMask(Mat crop, OutlineBox localBox)
    {
        BoxGuidedWorkingPlan workingPlan = CreateWorkingPlan(crop, localBox);
        if (!workingPlan.UsesScaledWorkingImage)
        {
            return GenerateBoxGuidedMaskCore(crop, localBox);
        }

        using Mat resized = new();
        // Area interpolation averages pixels when shrinking, which keeps colour and edge
        // statistics smoother than nearest-neighbour sampling.
        Cv2.Resize(crop, resized, workingPlan.WorkingSize, interpolation: InterpolationFlags.Area);
        using OutlineMaskResult workingResult = GenerateBoxGuidedMaskCore(resized, workingPlan.LocalBox);
        // The restored mask is a new Mat owned by the returned result; the working result and its
        // mask are disposed at scope end.
        Mat restoredMask = ResizeMask(workingResult.ForegroundMask, crop.Width, crop.Height);
        return new OutlineMaskResult(BoxGuidedBackend, restoredMask, workingResult.Quality);
    }

    /// <summary>
    /// Builds an edge map, two background-flood masks with strict and relaxed colour tolerance, and
    /// bright and dark Otsu masks. It gathers scored contour candidates from each and may add
    /// GrabCut contours. It ranks all candidates and returns the best filled mask, or the plain box
    /// rectangle as a fallback when the best is weak. Every candidate mask is disposed in the
    /// finally block, so the winner is cloned before returning.
    /// </summary>
    private static OutlineMaskResult GenerateBoxGuidedMaskCore(Mat crop, OutlineBox localBox)
    {
        using Mat grayCrop = new();
        // The crop is BGR because CreateColorImageMat drops the alpha channel.
        Cv2.CvtColor(crop, grayCrop, ColorConversionCodes.BGR2GRAY);
        using Mat smoothGray = new();
        // Only the edge detector uses the blurred image; the Otsu masks threshold the unblurred
        // gray.
        Cv2.GaussianBlur(grayCrop, smoothGray, new Size(5, 5), 0d);
        using Mat edgeMask = BuildEdgeMask(smoothGray);
        using Mat backgroundConnectedStrictMask = BuildBackgroundConnectedForegroundMask(crop, localBox, edgeMask, toleranceScale: 1.0d);
        using Mat backgroundConnectedRelaxedMask = BuildBackgroundConnectedForegroundMask(crop, localBox, edgeMask, toleranceScale: 1.45d);
        using Mat otsuBrightMask = BuildThresholdMask(grayCrop, ThresholdTypes.Otsu);
        using Mat otsuDarkMask = BuildThresholdMask(grayCrop, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);

        // Candidates own their filled masks; the finally block below is what releases them, on
        // success and on exceptions alike.
        List<BoxGuidedMaskCandidate> candidates = new();
        try
        {
            // All sources use the same edge map as evidence, so their EdgeSupport values can be
            // compared.
            CollectCandidates(
                backgroundConnectedStrictMask,
                edgeMask,
                source: "background-connected-strict",
                cropWidth: crop.Width,
                cropHeight: crop.Height,
                localBox,
                candidates);
            CollectCandidates(
                backgroundConnectedRelaxedMask,
                edgeMask,
                source: "background-connected-relaxed",
                cropWidth: crop.Width,
                cropHeight: crop.Height,
                localBox,
                candidates);
            CollectCandidates(
                edgeMask,
                edgeMask,
                source: "edge-contour",
                cropWidth: crop.Width,
                cropHeight: crop.Height,
                localBox,
                candidates);
            CollectCandidates(
                otsuBrightMask,
                edgeMask,
                source: "otsu-bright-region",
                cropWidth: crop.Width,
                cropHeight: crop.Height,
                localBox,
                candidates);
            CollectCandidates(
                otsuDarkMask,
                edgeMask,
                source: "otsu-dark-region",
                cropWidth: crop.Width,
                cropHeight: crop.Height,
                localBox,
                candidates);

            // GrabCut is the slowest step, so it is added as a source only when the classical
            // candidates are missing or not convincing enough.
            if (ShouldRunInternalGrabCut(candidates, crop.Width, crop.Height))
            {
                using OutlineMaskResult grabCutResult = GenerateGrabCutMask(crop, localBox);
                CollectCandidates(
                    grabCutResult.ForegroundMask,
                    edgeMask,
                    source: "grabcut-seeded",
                    cropWidth: crop.Width,
                    cropHeight: crop.Height,
                    localBox,
                    candidates);
            }

            // Every contour was filtered out, so the input box becomes the mask.
            if (candidates.Count == 0)
            {
                return BuildFallback(localBox, crop.Width, crop.Height);
            }

            // Highest score first, then bounding coverage, then edge support;
            // ShouldRunInternalGrabCut ranks with the same keys.
            BoxGuidedMaskCandidate[] ranked = candidates
                .OrderByDescending(candidate => candidate.Quality.Score)
                .ThenByDescending(candidate => candidate.Quality.BoundingBoxCoverage)
                .ThenByDescending(candidate => candidate.Quality.EdgeSupport)
                .ToArray();

            BoxGuidedMaskCandidate best = ranked[0];
            // A best candidate that fills the crop is replaced by the first ranked non-wrapper, if
            // one exists; otherwise it stays and is rejected just below.
            if (IsLikelyCropWrapper(best.Quality))
            {
                best = ranked.FirstOrDefault(candidate => !IsLikelyCropWrapper(candidate.Quality)) ?? best;
            }
            // Falls back when the best score is under 1.0, when the contour has under 8% edge
            // support and under 0.55 bounding IoU, or when it still wraps the crop.
            if (best.Quality.Score < 1.0d ||
                (best.Quality.EdgeSupport < 0.08d && best.Quality.BoundingBoxIoU < 0.55d) ||
                IsLikelyCropWrapper(best.Quality))
            {
                return BuildFallback(localBox, crop.Width, crop.Height);
            }

            // Cloned because the finally block disposes every candidate mask, this one included.
            return new OutlineMaskResult(BoxGuidedBackend, best.FilledMask.Clone(), best.Quality);
        }
        finally
        {
            foreach (BoxGuidedMaskCandidate candidate in candidates)
            {
                candidate.FilledMask.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns a filled rectangle of the local box with Score 0 and UsedFallbackBox set. Downstream
    /// the rectangle is cleaned and contoured like any mask. IsAccepted rejects it except through
    /// the text-block and button compact check, and ComputeQualityDistance adds 0.8 for it.
    /// </summary>
    private static OutlineMaskResult BuildFallback(OutlineBox localBox, int cropWidth, int cropHeight)
    {
        Mat fallbackMask = new(cropHeight, cropWidth, MatType.CV_8UC1, Scalar.Black);
        Cv2.Rectangle(fallbackMask, localBox.ToRect(), Scalar.White, thickness: -1, lineType: LineTypes.AntiAlias);

        double boxAreaRatioToCrop = ((double)localBox.Width * localBox.Height) / Math.Max(1d, (double)cropWidth * cropHeight);
        BoxGuidedMaskCandidateQuality quality = new(
            Source: "fallback-box",
            Score: 0d,
            MaskIoU: 1d,
            MaskCoverage: 1d,
            BoundingBoxIoU: 1d,
            BoundingBoxCoverage: 1d,
            BoundingBoxAreaRatioToInputBox: 1d,
            BoundingBoxAreaRatioToCrop: boxAreaRatioToCrop,
            EdgeSupport: 0d,
            CropEdgeTouchCount: CountTouchedCropEdges(localBox.ToRect(), cropWidth, cropHeight),
            ContainsInputCenter: true,
            UsedFallbackBox: true);

        return new OutlineMaskResult(BoxGuidedBackend, fallbackMask, quality);
    }

    /// <summary>
    /// Returns a new Mat owned by the caller, so the input mask stays unchanged. Opening with a 3
    /// px ellipse removes specks, closing with a 5 px ellipse bridges small gaps, enclosed holes
    /// are filled, and only the largest connected region is kept, which gives contour extraction a
    /// single solid shape.
    /// </summary>
    private static Mat CleanMask(Mat foregroundMask)
    {
        const double threshold = Threshold * 255.0d;
        Mat cleanMask = new();
        Cv2.Threshold(foregroundMask, cleanMask, Math.Clamp(threshold, 0d, 255d), 255d, ThresholdTypes.Binary);

        using (Mat openingKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, KernelSize(MorphologyOpen)))
        {
            Cv2.MorphologyEx(cleanMask, cleanMask, MorphTypes.Open, openingKernel);
        }

        using (Mat closingKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, KernelSize(MorphologyClose)))
        {
            Cv2.MorphologyEx(cleanMask, cleanMask, MorphTypes.Close, closingKernel);
        }

        // Filling holes before keeping the largest component lets a ring-shaped region count with
        // its full enclosed area.
        FillHoles(cleanMask);

        if (KeepLargestComponent)
        {
            KeepLargestComponentMask(cleanMask);
        }

        return cleanMask;
    }

    /// <summary>
    /// Grows the mask with a 9x9 ellipse, about 4 px each way, so the outline lies slightly outside
    /// the detected region. It takes the largest external contour, simplifies it with ApproxPolyDP
    /// and smooths it. Returns null when the mask is empty. Reported area comes from the simplified
    /// polygon, bounds from the final points.
    /// </summary>
    private static OutlineExtractionResult? ExtractOutline(Mat cleanMask)
    {
        using Mat working = cleanMask.Clone();
        using Mat dilateKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(9, 9));
        Cv2.Dilate(working, working, dilateKernel);

        Point[][] contours;
        HierarchyIndex[] hierarchy;
        using Mat forContours = working.Clone();
        // External retrieval ignores holes and nested shapes; ApproxNone keeps every boundary
        // pixel so ApproxPolyDP has full detail to simplify.
        Cv2.FindContours(forContours, out contours, out hierarchy, RetrievalModes.External, ContourApproximationModes.ApproxNone);
        if (contours.Length == 0)
        {
            return null;
        }

        // When several regions remain after dilation, the one with the largest absolute area wins.
        Point[] largestContour = contours
            .OrderByDescending(contour => Math.Abs(Cv2.ContourArea(contour)))
            .First();

        double epsilon = Math.Max(1d, Cv2.ArcLength(largestContour, true) * Math.Max(0d, ContourSimplification));
        Point[] simplified = Cv2.ApproxPolyDP(largestContour, epsilon, true);
        IReadOnlyList<CaptureOutlinePoint> smoothed = SmoothClosedContour(
            simplified.Select(point => new CaptureOutlinePoint(point.X, point.Y)).ToArray(),
            Math.Max(0, SmoothIterations));
        // SmoothClosedContour returns its input for fewer than 3 points; this fallback keeps the
        // unsmoothed polygon in that case.
        IReadOnlyList<CaptureOutlinePoint> finalPoints = smoothed.Count > 2
            ? smoothed
            : simplified.Select(point => new CaptureOutlinePoint(point.X, point.Y)).ToArray();

        Int32Rect outlineBounds = ComputeBoundingBox(finalPoints);
        double contourAreaPixels = Math.Abs(Cv2.ContourArea(simplified));
        return new OutlineExtractionResult(finalPoints, outlineBounds, contourAreaPixels);
    }

    /// <summary>
    /// Compares the outline with the input box, both in crop coordinates. IoU and coverage use the
    /// outline's bounding rectangle; coverage is the fraction of the input box inside it. Area
    /// ratios use the polygon area. Edge touches allow 2 px. Point cost is 0.02 per point with a
    /// 0.1 floor: 40 points cost 0.8 and 4 points cost 0.1.
    /// </summary>
    private static VisualOutlineMetrics CreateMetrics(
        OutlineBox inputBox,
        Int32Rect localOutlineBounds,
        double contourAreaPixels,
        int cropWidth,
        int cropHeight,
        bool usedFallbackBox,
        IReadOnlyList<CaptureOutlinePoint> points)
    {
        Rect inputRect = inputBox.ToRect();
        Rect outlineRect = new(localOutlineBounds.X, localOutlineBounds.Y, localOutlineBounds.Width, localOutlineBounds.Height);

        double inputBoxArea = Math.Max(1d, (double)inputBox.Width * inputBox.Height);
        double outlineAreaRatioToInputBox = contourAreaPixels / inputBoxArea;
        double outlineAreaRatioToCrop = contourAreaPixels / Math.Max(1d, (double)cropWidth * cropHeight);

        return new VisualOutlineMetrics(
            ContourBoundingBoxIoU: ComputeIoU(outlineRect, inputRect),
            ContourBoundingBoxCoverage: ComputeCoverage(outlineRect, inputRect),
            ContourAreaRatioToInputBox: outlineAreaRatioToInputBox,
            ContourAreaRatioToCrop: outlineAreaRatioToCrop,
            ContourCropEdgeTouchCount: CountTouchedCropEdges(outlineRect, cropWidth, cropHeight),
            UsedFallbackBox: usedFallbackBox,
            PointCountCost: Math.Max(0.1d, points.Count * 0.02d));
    }

    /// <summary>
    /// Corners go clockwise from the top-left in image coordinates, where y grows downward.
    /// </summary>
    private static IReadOnlyList<CaptureOutlinePoint> BuildRectangleOutline(OutlineBox box)
    {
        return new[]
        {
            new CaptureOutlinePoint(box.X, box.Y),
            new CaptureOutlinePoint(box.Right, box.Y),
            new CaptureOutlinePoint(box.Right, box.Bottom),
            new CaptureOutlinePoint(box.X, box.Bottom),
        };
    }

    /// <summary>
    /// Floors the minimum and ceils the maximum so fractional points stay inside the rectangle;
    /// width and height are at least 1. Example: x from 10.25 to 50.75 gives left 10 and width 41.
    /// An empty list returns Int32Rect.Empty, which callers reject through their size checks.
    /// </summary>
    private static Int32Rect ComputeBoundingBox(IReadOnlyList<CaptureOutlinePoint> points)
    {
        if (points.Count == 0)
        {
            return Int32Rect.Empty;
        }

        int left = (int)Math.Floor(points.Min(point => point.X));
        int top = (int)Math.Floor(points.Min(point => point.Y));
        int right = (int)Math.Ceiling(points.Max(point => point.X));
        int bottom = (int)Math.Ceiling(points.Max(point => point.Y));
        return new Int32Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Each pass replaces every edge of the closed polygon with two points at one quarter and three
    /// quarters along it, wrapping the last point to the first; this is Chaikin corner cutting.
    /// Example: the edge (0,0)-&gt;(8,0) becomes (2,0) and (6,0). Corners get rounded, and the
    /// point count doubles per pass.
    /// </summary>
    private static IReadOnlyList<CaptureOutlinePoint> SmoothClosedContour(
        IReadOnlyList<CaptureOutlinePoint> points,
        int iterations)
    {
        if (points.Count < 3 || iterations <= 0)
        {
            return points;
        }

        CaptureOutlinePoint[] current = points.ToArray();
        for (int iteration = 0; iteration < iterations; iteration++)
        {
            List<CaptureOutlinePoint> next = new(current.Length * 2);
            for (int index = 0; index < current.Length; index++)
            {
                CaptureOutlinePoint first = current[index];
                CaptureOutlinePoint second = current[(index + 1) % current.Length];

                next.Add(new CaptureOutlinePoint(
                    (first.X * 0.75d) + (second.X * 0.25d),
                    (first.Y * 0.75d) + (second.Y * 0.25d)));
                next.Add(new CaptureOutlinePoint(
                    (first.X * 0.25d) + (second.X * 0.75d),
                    (first.Y * 0.25d) + (second.Y * 0.75d)));
            }

            current = next.ToArray();
        }

        return current;
    }

    /// <summary>
    /// Scale is 1 and the box unchanged when the longer side is at most 600 px. Otherwise both
    /// sides are scaled so the longer one becomes 600. Example: 1500x900 gives scale 0.4 and a
    /// 600x360 working size.
    /// </summary>
    private static BoxGuidedWorkingPlan CreateWorkingPlan(Mat crop, OutlineBox localBox)
    {
        int maxSide = Math.Max(crop.Width, crop.Height);
        if (maxSide <= BoxGuidedMaxWorkingSide)
        {
            return new BoxGuidedWorkingPlan(1d, new Size(crop.Width, crop.Height), localBox);
        }

        double scale = (double)BoxGuidedMaxWorkingSide / maxSide;
        int workingWidth = Math.Max(1, (int)Math.Round(crop.Width * scale));
        int workingHeight = Math.Max(1, (int)Math.Round(crop.Height * scale));
        OutlineBox workingBox = ScaleBox(localBox, scale, workingWidth, workingHeight);
        return new BoxGuidedWorkingPlan(scale, new Size(workingWidth, workingHeight), workingBox);
    }

    /// <summary>
    /// Scales the box corners and rounds them, then clamps so the box starts inside the working
    /// image and is at least 1 px wide and tall. Example: (100,60,400,300) at scale 0.5 becomes
    /// (50,30,200,150).
    /// </summary>
    private static OutlineBox ScaleBox(OutlineBox box, double scale, int maxWidth, int maxHeight)
    {
        int left = (int)Math.Round(box.X * scale);
        int top = (int)Math.Round(box.Y * scale);
        int right = (int)Math.Round((box.X + box.Width) * scale);
        int bottom = (int)Math.Round((box.Y + box.Height) * scale);

        left = Math.Clamp(left, 0, Math.Max(0, maxWidth - 1));
        top = Math.Clamp(top, 0, Math.Max(0, maxHeight - 1));
        right = Math.Clamp(right, left + 1, maxWidth);
        bottom = Math.Clamp(bottom, top + 1, maxHeight);
        return new OutlineBox(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Nearest-neighbour resizing introduces no in-between values, so a 0/255 mask stays 0/255.
    /// Returns a new Mat owned by the caller.
    /// </summary>
    private static Mat ResizeMask(Mat mask, int width, int height)
    {
        Mat resized = new();
        Cv2.Resize(mask, resized, new Size(width, height), interpolation: InterpolationFlags.Nearest);
        return resized;
    }

    /// <summary>
    /// Chooses Canny thresholds from the median gray level. The low threshold is max(15, 0.66 *
    /// median) and the high one is at least 15 above it and at most 255. Example: median 120 gives
    /// 79.2 and 159.6; median 10 gives 15 and 30. A 5x5 closing then joins broken edge fragments.
    /// </summary>
    private static Mat BuildEdgeMask(Mat gray)
    {
        double median = EstimateMedian(gray);
        double lowerThreshold = Math.Max(15d, 0.66d * median);
        double upperThreshold = Math.Min(255d, Math.Max(lowerThreshold + 15d, 1.33d * median));
        Mat edges = new();
        Cv2.Canny(gray, edges, lowerThreshold, upperThreshold, apertureSize: 3, L2gradient: true);
        using Mat edgeKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5));
        Cv2.MorphologyEx(edges, edges, MorphTypes.Close, edgeKernel);
        return edges;
    }

    /// <summary>
    /// With Otsu the 0 threshold is ignored and OpenCV picks one from the histogram. Plain Otsu
    /// marks bright pixels 255 and BinaryInv with Otsu marks dark pixels 255; a 3x3 closing fills
    /// pin gaps.
    /// </summary>
    private static Mat BuildThresholdMask(Mat gray, ThresholdTypes thresholdTypes)
    {
        Mat binary = new();
        Cv2.Threshold(gray, binary, 0d, 255d, thresholdTypes);
        using Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
        Cv2.MorphologyEx(binary, binary, MorphTypes.Close, kernel);
        return binary;
    }

    /// <summary>
    /// Takes the median Lab colour of a 2 px crop border as the background colour. Tolerance is (8
    /// + 3 * median absolute deviation of the border samples' distances) * scale, clamped to 8..38.
    /// Example: a deviation of 4 gives 20 at scale 1 and 29 at scale 1.45. Similar pixels away from
    /// edges that connect to the crop border count as background; the rest, reduced to its best
    /// component, is returned as foreground.
    /// </summary>
    private static Mat BuildBackgroundConnectedForegroundMask(
        Mat crop,
        OutlineBox localBox,
        Mat edgeMask,
        double toleranceScale)
    {
        using Mat smoothCrop = new();
        Cv2.GaussianBlur(crop, smoothCrop, new Size(5, 5), 0d);
        using Mat lab = new();
        // OpenCV's 8-bit Lab stores L scaled to 0..255 and a and b offset by 128, so distances are
        // in those units.
        Cv2.CvtColor(smoothCrop, lab, ColorConversionCodes.BGR2Lab);

        List<(byte L, byte A, byte B)> boundarySamples = CollectBoundarySamples(lab, 2);
        // An empty sample list yields an all-black mask, which gives no contours downstream.
        if (boundarySamples.Count == 0)
        {
            return new Mat(crop.Rows, crop.Cols, MatType.CV_8UC1, Scalar.Black);
        }

        double medianL = Median(boundarySamples.Select(sample => (double)sample.L).ToArray());
        double medianA = Median(boundarySamples.Select(sample => (double)sample.A).ToArray());
        double medianB = Median(boundarySamples.Select(sample => (double)sample.B).ToArray());
        double[] distances = boundarySamples
            .Select(sample => ColorDistance(sample.L, sample.A, sample.B, medianL, medianA, medianB))
            .ToArray();

        double rawTolerance = (8d + (MedianAbsoluteDeviation(distances) * 3d)) * toleranceScale;
        double colorTolerance = Math.Clamp(rawTolerance, 8d, 38d);
        Mat similarityMask = new(crop.Rows, crop.Cols, MatType.CV_8UC1, Scalar.Black);
        // Per-pixel At and Set calls make this loop proportional to the crop area; the 600 px
        // working cap bounds its cost.
        for (int row = 0; row < lab.Rows; row++)
        {
            for (int col = 0; col < lab.Cols; col++)
            {
                Vec3b sample = lab.At<Vec3b>(row, col);
                double distance = ColorDistance(sample.Item0, sample.Item1, sample.Item2, medianL, medianA, medianB);
                if (distance <= colorTolerance)
                {
                    similarityMask.Set(row, col, (byte)255);
                }
            }
        }

        using Mat edgeBarrier = BuildEdgeBarrier(edgeMask);
        // Masking with the edge barrier stops background-coloured regions from crossing a detected
        // edge into an object of similar colour.
        Cv2.BitwiseAnd(similarityMask, edgeBarrier, similarityMask);

        using (Mat closeKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3)))
        {
            Cv2.MorphologyEx(similarityMask, similarityMask, MorphTypes.Close, closeKernel);
        }

        using Mat edgeConnectedBackground = RetainEdgeConnectedComponents(similarityMask);
        Mat foregroundMask = new();
        // Inverting means everything not reached from the border counts as foreground, including
        // enclosed background-coloured areas.
        Cv2.BitwiseNot(edgeConnectedBackground, foregroundMask);
        RetainBestForegroundComponent(foregroundMask, localBox);
        return foregroundMask;
    }

    /// <summary>
    /// Turns each external contour of a source mask into a scored candidate. Contours are dropped
    /// when they have under 4 vertices, under 400 px² of area, or a bounding box under 12x12. They
    /// are also dropped when they wrap the crop, or are Otsu background leaking to three edges with
    /// weak edge support. Unrelated contours are dropped when they miss the box centre and have
    /// coverage under 0.45 and IoU under 0.20. Each kept candidate holds a cloned filled mask the
    /// caller must dispose.
    /// </summary>
    private static void CollectCandidates(
        Mat sourceMask,
        Mat edgeEvidenceMask,
        string source,
        int cropWidth,
        int cropHeight,
        OutlineBox localBox,
        IList<BoxGuidedMaskCandidate> candidates)
    {
        using Mat workingMask = sourceMask.Clone();
        // ApproxSimple keeps only segment endpoints, so an axis-aligned rectangle has just 4
        // vertices; the length check and the edge-support sampling both count vertices.
        Cv2.FindContours(workingMask, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

        foreach (Point[] contour in contours)
        {
            if (contour.Length < 4)
            {
                continue;
            }

            // Contour area is the polygon's area, which can be smaller than the number of pixels
            // the mask covers.
            double contourAreaPixels = Math.Abs(Cv2.ContourArea(contour));
            if (contourAreaPixels < 400d)
            {
                continue;
            }

            Rect bounds = Cv2.BoundingRect(contour);
            if (bounds.Width < 12 || bounds.Height < 12)
            {
                continue;
            }

            Rect localRect = localBox.ToRect();
            double boundingBoxIoU = ComputeIoU(bounds, localRect);
            double boundingBoxCoverage = ComputeCoverage(bounds, localRect);
            // Both ratios divide the contour polygon's area, not its bounding-box area, by the
            // crop area and by the input box area respectively.
            double boundingBoxAreaRatioToCrop = contourAreaPixels / Math.Max(1d, (double)cropWidth * cropHeight);
            double boundingBoxAreaRatioToInputBox = contourAreaPixels / Math.Max(1d, (double)localBox.Width * localBox.Height);
            bool containsInputCenter = ContainsInputCenter(bounds, localBox);
            int cropEdgeTouchCount = CountTouchedCropEdges(bounds, cropWidth, cropHeight);
            // Edge support is measured only at contour vertices, which ApproxSimple keeps sparse.
            double edgeSupport = ComputeEdgeSupport(edgeEvidenceMask, contour);
            bool likelyCropWrapper = boundingBoxAreaRatioToCrop >= 0.94d &&
                                     cropEdgeTouchCount >= 3 &&
                                     boundingBoxAreaRatioToInputBox >= 1.18d &&
                                     boundingBoxCoverage >= 0.9d;
            bool otsuBackgroundWrapper = source.StartsWith("otsu-", StringComparison.OrdinalIgnoreCase) &&
                                         cropEdgeTouchCount >= 3 &&
                                         boundingBoxAreaRatioToInputBox >= 1.25d &&
                                         edgeSupport < 0.75d;
            if (likelyCropWrapper || otsuBackgroundWrapper)
            {
                continue;
            }

            // A contour is rejected only when all three relevance checks fail.
            if (!containsInputCenter && boundingBoxCoverage < 0.45d && boundingBoxIoU < 0.20d)
            {
                continue;
            }

            using Mat filledMask = new(cropHeight, cropWidth, MatType.CV_8UC1, Scalar.Black);
            // Anti-aliased filling leaves partly lit boundary pixels, which CountNonZero counts as
            // inside.
            Cv2.DrawContours(filledMask, new[] { contour }, contourIdx: -1, color: Scalar.White, thickness: -1, lineType: LineTypes.AntiAlias);

            using Mat innerCrop = new(filledMask, localBox.ToRect());
            // The view is limited to the local box, so this counts mask pixels inside the input
            // box.
            int maskInsidePixels = Cv2.CountNonZero(innerCrop);
            int maskUnionPixels = Cv2.CountNonZero(filledMask);
            double inputBoxArea = Math.Max(1d, (double)localBox.Width * localBox.Height);
            double maskCoverage = maskInsidePixels / inputBoxArea;
            // Pixel IoU between the filled contour and the box. Example: 9000 mask pixels, 8000 of
            // them inside a 10000 px box, give 8000 / (9000 + 10000 - 8000) = 0.727.
            double maskIoU = maskInsidePixels / Math.Max(1d, maskUnionPixels + inputBoxArea - maskInsidePixels);
            // Small, weak pieces are dropped: under half the box covered and under three quarters
            // of its area.
            if (maskCoverage < 0.5d && boundingBoxAreaRatioToInputBox < 0.75d)
            {
                continue;
            }

            // Equals 1 for an axis-aligned rectangle and falls for thin or irregular shapes inside
            // a loose bounding box.
            double boundingBoxFillRatio = contourAreaPixels / Math.Max(1d, (double)bounds.Width * bounds.Height);
            // This term is 1 when the contour area equals the box area and falls to 0 at a
            // difference of 100% or more.
            double areaMatchBonus = Math.Max(0d, 1d - Math.Min(Math.Abs(1d - boundingBoxAreaRatioToInputBox), 1d));
            double cropFillPenalty = boundingBoxAreaRatioToCrop > 0.97d
                ? 1.5d
                : boundingBoxAreaRatioToCrop > 0.9d
                    ? 0.8d
                    : 0d;
            // Penalty grows with the number of crop edges the bounding box reaches within 2 px.
            double edgeTouchPenalty = cropEdgeTouchCount switch
            {
                >= 4 => 1.2d,
                3 => 0.6d,
                2 => 0.25d,
                _ => 0d,
            };
            // Cases are tested in order, so a ratio of 2.0 costs 0.3, 3.0 costs 0.6 and 0.4 costs
            // 0.8.
            double areaRatioPenalty = boundingBoxAreaRatioToInputBox switch
            {
                < 0.45d => 0.8d,
                > 2.7d => 0.6d,
                > 1.8d => 0.3d,
                _ => 0d,
            };

            // Weighted sum in which coverage of the input box counts most. cropFillPenalty is
            // subtracted, so a contour filling more than 90% of the crop loses
            // 0.8, and more than 97% loses 1.5. Example: maskCoverage 0.9, maskIoU 0.8, bbox
            // coverage 0.95, bbox IoU 0.85, area ratio 1.0, edgeSupport 0.3, fill 0.8, centre
            // inside, no edge touches, under 90% of crop gives
            // 2.16+1.12+0.665+0.425+0.8+0.18+0.32+0.4 = 6.07.
            double score =
                (maskCoverage * 2.4d) +
                (maskIoU * 1.4d) +
                (boundingBoxCoverage * 0.7d) +
                (boundingBoxIoU * 0.5d) +
                (areaMatchBonus * 0.8d) +
                (edgeSupport * 0.6d) +
                (boundingBoxFillRatio * 0.4d) +
                (containsInputCenter ? 0.4d : 0d) -
                edgeTouchPenalty -
                cropFillPenalty -
                areaRatioPenalty;

            // The filled mask is cloned because the local Mat is disposed at the end of this
            // iteration.
            candidates.Add(new BoxGuidedMaskCandidate(
                filledMask.Clone(),
                new BoxGuidedMaskCandidateQuality(
                    Source: source,
                    Score: score,
                    MaskIoU: maskIoU,
                    MaskCoverage: maskCoverage,
                    BoundingBoxIoU: boundingBoxIoU,
                    BoundingBoxCoverage: boundingBoxCoverage,
                    BoundingBoxAreaRatioToInputBox: boundingBoxAreaRatioToInputBox,
                    BoundingBoxAreaRatioToCrop: boundingBoxAreaRatioToCrop,
                    EdgeSupport: edgeSupport,
                    CropEdgeTouchCount: cropEdgeTouchCount,
                    ContainsInputCenter: containsInputCenter,
                    UsedFallbackBox: false)));
        }
    }

    /// <summary>
    /// Returns true when there are no candidates. Returns false when the best classical candidate
    /// is already strong: score at least 6, bounding IoU at least 0.88, mask coverage at least
    /// 0.85, no edge touches and area ratio between 0.65 and 1.35. Below 900000 px² and under 1400
    /// px on both sides it returns true; larger crops skip GrabCut only when the best candidate
    /// came from a background-connected mask and passes looser thresholds.
    /// </summary>
    private static bool ShouldRunInternalGrabCut(
        IReadOnlyList<BoxGuidedMaskCandidate> candidates,
        int cropWidth,
        int cropHeight)
    {
        if (candidates.Count == 0)
        {
            return true;
        }

        BoxGuidedMaskCandidateQuality best = candidates
            .OrderByDescending(candidate => candidate.Quality.Score)
            .ThenByDescending(candidate => candidate.Quality.BoundingBoxCoverage)
            .ThenByDescending(candidate => candidate.Quality.EdgeSupport)
            .First()
            .Quality;

        bool classicalLooksGood =
            best.Score >= 6.0d &&
            best.BoundingBoxIoU >= 0.88d &&
            best.MaskCoverage >= 0.85d &&
            best.CropEdgeTouchCount == 0 &&
            best.BoundingBoxAreaRatioToInputBox >= 0.65d &&
            best.BoundingBoxAreaRatioToInputBox <= 1.35d;

        if (classicalLooksGood)
        {
            return false;
        }

        double cropArea = (double)cropWidth * cropHeight;
        bool isLargeRegion = cropArea >= 900_000d || Math.Max(cropWidth, cropHeight) >= 1400;
        if (!isLargeRegion)
        {
            return true;
        }

        bool hasStrongFastSignal =
            (string.Equals(best.Source, "background-connected-strict", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(best.Source, "background-connected-relaxed", StringComparison.OrdinalIgnoreCase)) &&
            best.Score >= 5.0d &&
            best.BoundingBoxCoverage >= 0.93d &&
            best.BoundingBoxIoU >= 0.78d &&
            best.MaskCoverage >= 0.80d &&
            best.CropEdgeTouchCount <= 1 &&
            best.BoundingBoxAreaRatioToInputBox >= 0.55d &&
            best.BoundingBoxAreaRatioToInputBox <= 1.60d;

        return !hasStrongFastSignal;
    }

    /// <summary>
    /// The same thresholds CollectCandidates uses to discard crop-wrapping contours.
    /// </summary>
    private static bool IsLikelyCropWrapper(BoxGuidedMaskCandidateQuality quality)
    {
        return quality.BoundingBoxAreaRatioToCrop >= 0.94d &&
               quality.CropEdgeTouchCount >= 3 &&
               quality.BoundingBoxAreaRatioToInputBox >= 1.18d &&
               quality.BoundingBoxCoverage >= 0.9d;
    }

    /// <summary>
    /// Returns 255 away from edges and 0 on edge pixels and their 3x3 neighbours, for use as an AND
    /// mask.
    /// </summary>
    private static Mat BuildEdgeBarrier(Mat edgeMask)
    {
        Mat barrier = new();
        using Mat dilationKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
        Cv2.Dilate(edgeMask, barrier, dilationKernel);
        Cv2.BitwiseNot(barrier, barrier);
        return barrier;
    }

    /// <summary>
    /// Collects Lab values of every pixel within the given thickness of any border; the loop visits
    /// every pixel but keeps only border ones. Example: a 100x50 image with thickness 2 yields 5000
    /// - 96 * 46 = 584 samples. If nothing is collected, the centre pixel is used so the list is
    /// never empty.
    /// </summary>
    private static List<(byte L, byte A, byte B)> CollectBoundarySamples(Mat lab, int thickness)
    {
        List<(byte L, byte A, byte B)> samples = new(lab.Rows * 2 + lab.Cols * 2);
        for (int row = 0; row < lab.Rows; row++)
        {
            for (int col = 0; col < lab.Cols; col++)
            {
                bool isBorder = col < thickness || col >= lab.Cols - thickness ||
                                row < thickness || row >= lab.Rows - thickness;
                if (!isBorder)
                {
                    continue;
                }

                Vec3b sample = lab.At<Vec3b>(row, col);
                samples.Add((sample.Item0, sample.Item1, sample.Item2));
            }
        }

        if (samples.Count == 0)
        {
            Vec3b fallback = lab.At<Vec3b>(Math.Clamp(lab.Rows / 2, 0, Math.Max(0, lab.Rows - 1)), Math.Clamp(lab.Cols / 2, 0, Math.Max(0, lab.Cols - 1)));
            samples.Add((fallback.Item0, fallback.Item1, fallback.Item2));
        }

        return samples;
    }

    /// <summary>
    /// Labels the mask with 8-connectivity and returns a new mask holding only the components that
    /// reach the outermost row or column. Label 0 is the zero background and is never kept. An
    /// empty mask, or one with no border-touching component, yields all black.
    /// </summary>
    private static Mat RetainEdgeConnectedComponents(Mat binaryMask)
    {
        using Mat labels = new();
        using Mat stats = new();
        using Mat centroids = new();
        int componentCount = Cv2.ConnectedComponentsWithStats(binaryMask, labels, stats, centroids, PixelConnectivity.Connectivity8);
        Mat retained = new(binaryMask.Rows, binaryMask.Cols, MatType.CV_8UC1, Scalar.Black);
        if (componentCount <= 1)
        {
            return retained;
        }

        HashSet<int> touchingEdgeLabels = new();
        for (int col = 0; col < labels.Cols; col++)
        {
            AddLabelIfForeground(labels, 0, col, touchingEdgeLabels);
            AddLabelIfForeground(labels, labels.Rows - 1, col, touchingEdgeLabels);
        }

        for (int row = 0; row < labels.Rows; row++)
        {
            AddLabelIfForeground(labels, row, 0, touchingEdgeLabels);
            AddLabelIfForeground(labels, row, labels.Cols - 1, touchingEdgeLabels);
        }

        if (touchingEdgeLabels.Count == 0)
        {
            return retained;
        }

        for (int row = 0; row < labels.Rows; row++)
        {
            for (int col = 0; col < labels.Cols; col++)
            {
                int label = labels.At<int>(row, col);
                if (touchingEdgeLabels.Contains(label))
                {
                    retained.Set(row, col, (byte)255);
                }
            }
        }

        return retained;
    }

    /// <summary>
    /// Works in place and keeps the component that best matches the local box. Components under 100
    /// px are ignored, coverage counts most, and each touched crop edge costs 0.35. Example:
    /// coverage 1, IoU 0.8, area ratio 0.9, centre inside and no touches score 2.8 + 1.28 + 0.72 +
    /// 0.5 = 5.3. With one component, or none large enough, the mask is left as is.
    /// </summary>
    private static void RetainBestForegroundComponent(Mat binaryMask, OutlineBox localBox)
    {
        using Mat labels = new();
        using Mat stats = new();
        using Mat centroids = new();
        int componentCount = Cv2.ConnectedComponentsWithStats(binaryMask, labels, stats, centroids, PixelConnectivity.Connectivity8);
        if (componentCount <= 2)
        {
            return;
        }

        Rect localRect = localBox.ToRect();
        double inputArea = Math.Max(1d, (double)localBox.Width * localBox.Height);
        int bestLabel = -1;
        double bestScore = double.NegativeInfinity;

        // Label 0 is the background, so scoring starts at label 1.
        for (int label = 1; label < componentCount; label++)
        {
            int area = stats.At<int>(label, (int)ConnectedComponentsTypes.Area);
            if (area < 100)
            {
                continue;
            }

            Rect bounds = new(
                stats.At<int>(label, (int)ConnectedComponentsTypes.Left),
                stats.At<int>(label, (int)ConnectedComponentsTypes.Top),
                stats.At<int>(label, (int)ConnectedComponentsTypes.Width),
                stats.At<int>(label, (int)ConnectedComponentsTypes.Height));
            double coverage = ComputeCoverage(bounds, localRect);
            double iou = ComputeIoU(bounds, localRect);
            int touchedEdges = CountTouchedCropEdges(bounds, binaryMask.Cols, binaryMask.Rows);
            bool containsCenter = ContainsInputCenter(bounds, localBox);
            double areaRatio = area / inputArea;
            double areaBonus = Math.Max(0d, 1d - Math.Min(Math.Abs(1d - areaRatio), 1d));
            double score =
                (coverage * 2.8d) +
                (iou * 1.6d) +
                (areaBonus * 0.8d) +
                (containsCenter ? 0.5d : 0d) -
                (touchedEdges * 0.35d);

            if (score > bestScore)
            {
                bestScore = score;
                bestLabel = label;
            }
        }

        if (bestLabel < 0)
        {
            return;
        }

        using Mat cleaned = new(binaryMask.Rows, binaryMask.Cols, MatType.CV_8UC1, Scalar.Black);
        for (int row = 0; row < labels.Rows; row++)
        {
            for (int col = 0; col < labels.Cols; col++)
            {
                if (labels.At<int>(row, col) == bestLabel)
                {
                    cleaned.Set(row, col, (byte)255);
                }
            }
        }

        // Copying over the input applies the result in place; the caller keeps using the same Mat.
        cleaned.CopyTo(binaryMask);
    }

    /// <summary>
    /// Maps GrabCut labels 1 and 3 (definite and probable foreground) to 255 and labels 0 and 2 to
    /// 0, in a new Mat.
    /// </summary>
    private static Mat ToForegroundMask(Mat mask)
    {
        Mat foreground = new(mask.Rows, mask.Cols, MatType.CV_8UC1, Scalar.All(0));
        for (int row = 0; row < mask.Rows; row++)
        {
            for (int col = 0; col < mask.Cols; col++)
            {
                byte value = mask.At<byte>(row, col);
                bool isForeground = value is GrabCutForeground or GrabCutProbableForeground;
                foreground.Set(row, col, isForeground ? (byte)255 : (byte)0);
            }
        }

        return foreground;
    }

    /// <summary>
    /// Fills full-width bands above and below the rectangle, then left and right bands within its
    /// rows, leaving the rectangle untouched. The rectangle must lie inside the mask for the
    /// submatrix views.
    /// </summary>
    private static void PaintOutsideRect(Mat mask, Rect rect, byte value)
    {
        if (rect.Y > 0)
        {
            mask.RowRange(0, rect.Y).SetTo(Scalar.All(value));
        }

        if (rect.Bottom < mask.Rows)
        {
            mask.RowRange(rect.Bottom, mask.Rows).SetTo(Scalar.All(value));
        }

        if (rect.X > 0)
        {
            using Mat leftRegion = new(mask, new Rect(0, rect.Y, rect.X, rect.Height));
            leftRegion.SetTo(Scalar.All(value));
        }

        if (rect.Right < mask.Cols)
        {
            using Mat rightRegion = new(mask, new Rect(rect.Right, rect.Y, mask.Cols - rect.Right, rect.Height));
            rightRegion.SetTo(Scalar.All(value));
        }
    }

    /// <summary>
    /// Insets each side by ratio times the size, at least 1 px, keeping width and height at least
    /// 1.
    /// </summary>
    private static Rect ShrinkRect(Rect rect, float ratio)
    {
        int insetX = Math.Max(1, (int)Math.Round(rect.Width * ratio));
        int insetY = Math.Max(1, (int)Math.Round(rect.Height * ratio));
        int width = Math.Max(1, rect.Width - (insetX * 2));
        int height = Math.Max(1, rect.Height - (insetY * 2));
        return new Rect(rect.X + insetX, rect.Y + insetY, width, height);
    }

    /// <summary>
    /// Grows each side by ratio times the size, at least 2 px, clamped to the given bounds.
    /// </summary>
    private static Rect ExpandRect(Rect rect, int maxWidth, int maxHeight, float ratio)
    {
        int expandX = Math.Max(2, (int)Math.Round(rect.Width * ratio));
        int expandY = Math.Max(2, (int)Math.Round(rect.Height * ratio));
        int left = Math.Max(0, rect.X - expandX);
        int top = Math.Max(0, rect.Y - expandY);
        int right = Math.Min(maxWidth, rect.Right + expandX);
        int bottom = Math.Min(maxHeight, rect.Bottom + expandY);
        return new Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Mean edge-map value at the contour's vertices, scaled from 0..255 to 0..1; coordinates are
    /// clamped into the mask. Example: 3 of 4 vertices on edge pixels give 0.75.
    /// </summary>
    private static double ComputeEdgeSupport(Mat edgeMask, IReadOnlyList<Point> contour)
    {
        if (contour.Count == 0)
        {
            return 0d;
        }

        double total = 0d;
        foreach (Point point in contour)
        {
            int x = Math.Clamp(point.X, 0, edgeMask.Cols - 1);
            int y = Math.Clamp(point.Y, 0, edgeMask.Rows - 1);
            total += edgeMask.At<byte>(y, x) / 255d;
        }

        return total / contour.Count;
    }

    /// <summary>
    /// Copies and sorts every pixel; for an even count it returns the upper of the two middle
    /// values.
    /// </summary>
    private static double EstimateMedian(Mat gray)
    {
        int count = gray.Rows * gray.Cols;
        byte[] values = new byte[count];
        int index = 0;
        for (int row = 0; row < gray.Rows; row++)
        {
            for (int col = 0; col < gray.Cols; col++)
            {
                values[index++] = gray.At<byte>(row, col);
            }
        }

        Array.Sort(values);
        return values[values.Length / 2];
    }

    /// <summary>
    /// Fills enclosed holes in place. A hole that touches the mask border is reached by the flood
    /// fill through the added border, so it counts as background and stays empty.
    /// </summary>
    private static void FillHoles(Mat binaryMask)
    {
        using Mat holeCandidate = new();
        Cv2.BitwiseNot(binaryMask, holeCandidate);
        using Mat floodFilled = new();
        Cv2.CopyMakeBorder(holeCandidate, floodFilled, 1, 1, 1, 1, BorderTypes.Constant, Scalar.White);
        // The flood fill starts from the top-left corner of a one-pixel white border added around
        // the inverted mask and blacks out the background reachable from there. What stays white
        // are enclosed holes, and the OR fills them into the mask.
        Cv2.FloodFill(floodFilled, new Point(0, 0), Scalar.Black);
        using Mat holes = new(floodFilled, new Rect(1, 1, binaryMask.Cols, binaryMask.Rows));
        Cv2.BitwiseOr(binaryMask, holes, binaryMask);
    }

    /// <summary>
    /// Works in place and keeps only the largest labelled component; on equal areas the lower label
    /// wins because the comparison is strict. A mask with no foreground is left unchanged.
    /// </summary>
    private static void KeepLargestComponentMask(Mat binaryMask)
    {
        using Mat labels = new();
        using Mat stats = new();
        using Mat centroids = new();
        int componentCount = Cv2.ConnectedComponentsWithStats(binaryMask, labels, stats, centroids, PixelConnectivity.Connectivity8);
        if (componentCount <= 1)
        {
            return;
        }

        int bestLabel = -1;
        int bestArea = 0;
        for (int label = 1; label < componentCount; label++)
        {
            int area = stats.At<int>(label, (int)ConnectedComponentsTypes.Area);
            if (area > bestArea)
            {
                bestArea = area;
                bestLabel = label;
            }
        }

        if (bestLabel < 0)
        {
            return;
        }

        using Mat cleaned = new(binaryMask.Rows, binaryMask.Cols, MatType.CV_8UC1, Scalar.Black);
        for (int row = 0; row < labels.Rows; row++)
        {
            for (int col = 0; col < labels.Cols; col++)
            {
                if (labels.At<int>(row, col) == bestLabel)
                {
                    cleaned.Set(row, col, (byte)255);
                }
            }
        }

        cleaned.CopyTo(binaryMask);
    }

    /// <summary>
    /// Even sizes become the next odd number, since structuring elements need a centre pixel: 4
    /// becomes 5, 5 stays 5.
    /// </summary>
    private static Size KernelSize(int value)
    {
        int normalized = value % 2 == 0 ? value + 1 : value;
        return new Size(Math.Max(1, normalized), Math.Max(1, normalized));
    }

    /// <summary>
    /// Label 0 is background, so only real components are recorded.
    /// </summary>
    private static void AddLabelIfForeground(Mat labels, int y, int x, ISet<int> labelsSet)
    {
        int label = labels.At<int>(y, x);
        if (label > 0)
        {
            labelsSet.Add(label);
        }
    }

    /// <summary>
    /// Sorts the array it is given in place, so callers pass a copy when order matters. Even
    /// lengths return the upper middle value: [1,2,3,4] gives 3. An empty array gives 0.
    /// </summary>
    private static double Median(double[] values)
    {
        if (values.Length == 0)
        {
            return 0d;
        }

        Array.Sort(values);
        return values[values.Length / 2];
    }

    /// <summary>
    /// Median of absolute distances from the median. Example: [2,4,4,10] has median 4 and
    /// deviations [2,0,0,6], giving 2.
    /// </summary>
    private static double MedianAbsoluteDeviation(double[] values)
    {
        if (values.Length == 0)
        {
            return 0d;
        }

        double median = Median(values.ToArray());
        return Median(values.Select(value => Math.Abs(value - median)).ToArray());
    }

    /// <summary>
    /// Euclidean distance in 8-bit Lab units.
    /// </summary>
    private static double ColorDistance(byte l, byte a, byte b, double medianL, double medianA, double medianB)
    {
        double dl = l - medianL;
        double da = a - medianA;
        double db = b - medianB;
        return Math.Sqrt((dl * dl) + (da * da) + (db * db));
    }

    /// <summary>
    /// OpenCvSharp's &amp; operator yields the intersection rectangle; a non-positive width or
    /// height means no overlap.
    /// </summary>
    private static double ComputeIoU(Rect a, Rect b)
    {
        Rect intersection = a & b;
        if (intersection.Width <= 0 || intersection.Height <= 0)
        {
            return 0d;
        }

        double intersectionArea = (double)intersection.Width * intersection.Height;
        double unionArea = ((double)a.Width * a.Height) + ((double)b.Width * b.Height) - intersectionArea;
        return unionArea <= 0d ? 0d : intersectionArea / unionArea;
    }

    /// <summary>
    /// Fraction of the second rectangle's area lying inside the first. Callers pass the outline
    /// first and the input box second, so it measures how much of the box is covered.
    /// </summary>
    private static double ComputeCoverage(Rect outer, Rect inner)
    {
        Rect intersection = outer & inner;
        if (intersection.Width <= 0 || intersection.Height <= 0)
        {
            return 0d;
        }

        double intersectionArea = (double)intersection.Width * intersection.Height;
        double innerArea = (double)inner.Width * inner.Height;
        return innerArea <= 0d ? 0d : intersectionArea / innerArea;
    }

    /// <summary>
    /// Counts sides of the crop the rectangle reaches within 2 px, using exclusive Right and
    /// Bottom. Example: in a 200 px wide crop, x = 1 and Right = 199 count as both left and right.
    /// </summary>
    private static int CountTouchedCropEdges(Rect rect, int cropWidth, int cropHeight, int tolerance = 2)
    {
        int touched = 0;
        if (rect.X <= tolerance)
        {
            touched++;
        }

        if (rect.Y <= tolerance)
        {
            touched++;
        }

        if (rect.Right >= cropWidth - tolerance)
        {
            touched++;
        }

        if (rect.Bottom >= cropHeight - tolerance)
        {
            touched++;
        }

        return touched;
    }

    /// <summary>
    /// Tests whether the exact centre of the input box lies inside the rectangle, edges included.
    /// </summary>
    private static bool ContainsInputCenter(Rect rect, OutlineBox localBox)
    {
        double centerX = localBox.X + (localBox.Width / 2d);
        double centerY = localBox.Y + (localBox.Height / 2d);
        return centerX >= rect.X && centerX <= rect.Right && centerY >= rect.Y && centerY <= rect.Bottom;
    }

    /// <summary>
    /// Bgra32 and Pbgra32 pass through as they are; any other format is converted to Bgra32.
    /// Pbgra32 channel values go into the Mat premultiplied. Freezing makes the converted bitmap
    /// read-only and usable across threads.
    /// </summary>
    private static BitmapSource EnsureBgra32(BitmapSource source)
    {
        if (source.Format == PixelFormats.Bgra32 || source.Format == PixelFormats.Pbgra32)
        {
            return source;
        }

        FormatConvertedBitmap convertedBitmap = new();
        convertedBitmap.BeginInit();
        convertedBitmap.Source = source;
        convertedBitmap.DestinationFormat = PixelFormats.Bgra32;
        convertedBitmap.EndInit();
        convertedBitmap.Freeze();
        return convertedBitmap;
    }

    /// <summary>
    /// Copies tightly packed rows with a stride of width * 4 into a newly allocated CV_8UC4 Mat,
    /// which is continuous, so one block copy fills it. The alpha channel is then dropped to give
    /// the BGR image the OpenCV steps expect; the caller owns the returned Mat.
    /// </summary>
    private static Mat CreateColorImageMat(BitmapSource image)
    {
        int stride = image.PixelWidth * 4;
        byte[] pixels = new byte[image.PixelHeight * stride];
        image.CopyPixels(pixels, stride, 0);

        using Mat bgraMat = new(image.PixelHeight, image.PixelWidth, MatType.CV_8UC4);
        Marshal.Copy(pixels, 0, bgraMat.Data, pixels.Length);

        Mat bgrMat = new();
        Cv2.CvtColor(bgraMat, bgrMat, ColorConversionCodes.BGRA2BGR);
        return bgrMat;
    }

    /// <summary>
    /// A frame selected for outlining, with the sort keys used to rank it and its backends in trial
    /// order.
    /// </summary>
    private sealed record OutlineWorkItem(
        FrameOutlinePrototypeVisualFrameCandidate Frame,
        int Priority,
        IReadOnlyList<string> Backends,
        double AreaRatio);

    /// <summary>
    /// CropRect is in image coordinates; LocalBox is the frame in crop coordinates and may extend
    /// past the crop when the frame leaves the image.
    /// </summary>
    private sealed record CropPlan(Rect CropRect, OutlineBox LocalBox);

    /// <summary>
    /// Right and Bottom are exclusive edges, matching OpenCV's Rect.
    /// </summary>
    private sealed record OutlineBox(int X, int Y, int Width, int Height)
    {
        public int Right => X + Width;
        public int Bottom => Y + Height;

        public Rect ToRect()
        {
            return new Rect(X, Y, Width, Height);
        }
    }

    private sealed record BoxGuidedWorkingPlan(double Scale, Size WorkingSize, OutlineBox LocalBox)
    {
        /// <summary>
        /// Compares with a small tolerance instead of testing the double for equality.
        /// </summary>
        public bool UsesScaledWorkingImage => Math.Abs(Scale - 1d) > 0.0001d;
    }

    private sealed record OutlineExtractionResult(
        IReadOnlyList<CaptureOutlinePoint> Points,
        Int32Rect OutlineBounds,
        double ContourAreaPixels);

    /// <summary>
    /// All values compare an outline with the input box in crop coordinates. PointCountCost breaks
    /// near-ties in SelectBestEvaluation.
    /// </summary>
    private sealed record VisualOutlineMetrics(
        double ContourBoundingBoxIoU,
        double ContourBoundingBoxCoverage,
        double ContourAreaRatioToInputBox,
        double ContourAreaRatioToCrop,
        int ContourCropEdgeTouchCount,
        bool UsedFallbackBox,
        double PointCountCost);

    /// <summary>
    /// QualityDistance stays 0 until SelectBestEvaluation sets it with a with-expression.
    /// </summary>
    private sealed record VisualOutlineBackendEvaluation(
        string Backend,
        VisualOutlineMetrics Metrics,
        IReadOnlyList<CaptureOutlinePoint> AbsoluteOutlinePoints,
        bool Accepted,
        double QualityDistance = 0d);

    /// <summary>
    /// Owns FilledMask; GenerateBoxGuidedMaskCore disposes every candidate's mask in its finally
    /// block.
    /// </summary>
    private sealed record BoxGuidedMaskCandidate(Mat FilledMask, BoxGuidedMaskCandidateQuality Quality);

    private sealed record BoxGuidedMaskCandidateQuality(
        string Source,
        double Score,
        double MaskIoU,
        double MaskCoverage,
        double BoundingBoxIoU,
        double BoundingBoxCoverage,
        double BoundingBoxAreaRatioToInputBox,
        double BoundingBoxAreaRatioToCrop,
        double EdgeSupport,
        int CropEdgeTouchCount,
        bool ContainsInputCenter,
        bool UsedFallbackBox);

    /// <summary>
    /// Owns ForegroundMask, so disposing the result disposes the mask. Quality is null for GrabCut
    /// results and set for box-guided ones.
    /// </summary>
    private sealed class OutlineMaskResult : IDisposable
    {
        public OutlineMaskResult(string backend, Mat foregroundMask, BoxGuidedMaskCandidateQuality? quality)
        {
            Backend = backend;
            ForegroundMask = foregroundMask;
            Quality = quality;
        }

        public string Backend { get; }

        public Mat ForegroundMask { get; }

        public BoxGuidedMaskCandidateQuality? Quality { get; }

        public void Dispose()
        {
            ForegroundMask.Dispose();
        }
    }
}
