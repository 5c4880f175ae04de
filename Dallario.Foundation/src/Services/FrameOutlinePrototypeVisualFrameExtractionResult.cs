/*
 * Records that carry the output of visual frame extraction: a plain result with the chosen frames,
 * a debug result that keeps the raw, composed and selected candidate lists side by side, and the
 * candidate record both of them hold. Each result type offers a shared Empty value with no frames,
 * tagged with the generic selection profile's key.
 */
using System.Windows;

namespace Dallario.Services;

/// <summary>
/// CandidateCount is stored apart from Frames, so nothing here ties it to Frames.Count.
/// </summary>
internal sealed record FrameOutlinePrototypeVisualFrameExtractionResult(
    int CandidateCount,
    IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> Frames,
    string SelectionProfileKey)
{
    /// <summary>
    /// Built once and returned on every access, so callers get the same instance each time.
    /// </summary>
    public static FrameOutlinePrototypeVisualFrameExtractionResult Empty { get; } = new(
        0,
        Array.Empty<FrameOutlinePrototypeVisualFrameCandidate>(),
        FrameOutlinePrototypeVisualFrameSelectionProfile.Generic.ProfileKey);
}

internal sealed record FrameOutlinePrototypeVisualFrameExtractionDebugResult(
    IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> RawCandidates,
    IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> ComposedCandidates,
    IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> SelectedFrames,
    string SelectionProfileKey)
{
    public static FrameOutlinePrototypeVisualFrameExtractionDebugResult Empty { get; } = new(
        Array.Empty<FrameOutlinePrototypeVisualFrameCandidate>(),
        Array.Empty<FrameOutlinePrototypeVisualFrameCandidate>(),
        Array.Empty<FrameOutlinePrototypeVisualFrameCandidate>(),
        FrameOutlinePrototypeVisualFrameSelectionProfile.Generic.ProfileKey);
}

/// <summary>
/// Bounds is the WPF integer rectangle of X, Y, Width and Height. When omitted, GroupKind defaults
/// to null and ChildCount to zero.
/// </summary>
internal sealed record FrameOutlinePrototypeVisualFrameCandidate(
    string FrameId,
    Int32Rect Bounds,
    string Kind,
    string Label,
    double Confidence,
    string Source,
    string ParentFrameId,
    int Depth,
    string ScopeKind,
    IReadOnlyDictionary<string, string> Attributes,
    string GroupKind = null,
    int ChildCount = 0);
