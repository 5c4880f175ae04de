/*
 * Holds the constants, label tables, helper service instances and private record shapes that the
 * extraction partial reads; nothing here runs on its own.
 */
using System.Windows;
using OpenCvSharp;
using Dallario.Models;

namespace Dallario.Services;

internal sealed partial class FrameOutlinePrototypeVisualFrameExtractionService
{
    /// <summary>
    /// Compared case-insensitively with a source's provider key; only frames from such sources
    /// become window-root scopes.
    /// </summary>
    private const string WindowsHwndTreeProviderKey = "windows-hwnd-tree";
    /// <summary>
    /// Attribute name and value marking a source whose bounds are already capture pixels, so its
    /// originalBounds attribute is ignored.
    /// </summary>
    private const string CoordinateSpaceAttributeName = "coordinateSpace";
    private const string CaptureLocalCoordinateSpaceValue = "capture-local";
    private const int MaxSelectedFrames = 24;
    /// <summary>
    /// Text is checked after each polarity pass and then trimmed by Take; uniform regions return as
    /// soon as their cap is hit.
    /// </summary>
    private const int MaxTextCandidatesPerScope = 12;
    private const int MaxUniformCandidatesPerScope = 12;
    private const int MaxForegroundCandidatesPerScope = 24;
    /// <summary>
    /// Number of color bins requested from EnumerateDominantColorBins for each uniform-region pass.
    /// </summary>
    private const int MaxDominantColorBins = 18;
    private const float MinAreaRatio = 0.002f;
    private const float MaxAreaRatio = 0.72f;
    /// <summary>
    /// The label tables are keyed case-insensitively by candidate kind, so header and Header share
    /// an entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> MaxPerLabel = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["header"] = 1,
        ["dialog-body"] = 2,
        ["sidebar"] = 2,
        ["toolbar"] = 2,
        ["card"] = 6,
        ["panel"] = 6,
        ["text-block"] = 8,
    };

    private static readonly IReadOnlyDictionary<string, double> LabelBonus = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
    {
        ["header"] = 0.34d,
        ["dialog-body"] = 0.28d,
        ["sidebar"] = 0.26d,
        ["toolbar"] = 0.24d,
        ["card"] = 0.20d,
        ["panel"] = 0.16d,
        ["text-block"] = 0.22d,
    };

    private static readonly IReadOnlyDictionary<string, double> CompactTargetArea = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
    {
        ["header"] = 0.05d,
        ["dialog-body"] = 0.24d,
        ["sidebar"] = 0.14d,
        ["toolbar"] = 0.08d,
        ["card"] = 0.12d,
        ["panel"] = 0.18d,
        ["text-block"] = 0.04d,
        ["image-block"] = 0.18d,
        ["button"] = 0.012d,
        ["input-field"] = 0.024d,
        ["person"] = 0.045d,
    };

    /// <summary>
    /// Each instance builds its own helper services once and reuses them on every call.
    /// </summary>
    private readonly FrameOutlinePrototypeDetectorCandidateService _detectorCandidateService = new();
    private readonly FrameOutlinePrototypeVisualFrameGroupingService _groupingService = new();
    private readonly FrameOutlinePrototypeVisualFrameSelectionProfileService _selectionProfileService = new();
    private readonly FrameOutlinePrototypeVisualFrameSelectionService _selectionService = new();

    /// <summary>
    /// Candidates found in a scope get Depth ParentDepth + 1 and ParentFrameId as their parent;
    /// AnchorKind decides which refinements run, and IsImageScope marks the whole-image pass.
    /// </summary>
    private sealed record SearchScope(
        string ScopeId,
        Int32Rect Bounds,
        string? ParentFrameId,
        int ParentDepth,
        string ScopeKind,
        bool TryCreateHeader,
        bool IsImageScope,
        string? AnchorKind);

    private sealed record TextBlockCluster(
        OpenCvSharp.Rect Bounds,
        int LineCount,
        float TotalArea);

    private sealed record ForegroundObjectComponent(
        OpenCvSharp.Rect Bounds,
        float Area);

    private sealed record ForegroundObjectCluster(
        OpenCvSharp.Rect Bounds,
        int ComponentCount,
        float TotalContourArea);

    private sealed record ScoredVisualCandidate(FrameOutlinePrototypeVisualFrameCandidate Candidate, double SelectionScore);

    /// <summary>
    /// Pixels holds BGRA bytes with Stride equal to Width × 4; Grayscale holds one byte per pixel,
    /// row-major, with Width as the row step.
    /// </summary>
    private readonly record struct ImageBuffer(
        int Width,
        int Height,
        int Stride,
        byte[] Pixels,
        byte[] Grayscale);
}
