/*
 * Immutable records for visual outlines found in frames. Each candidate carries its frame id,
 * bounds, outline points, kind, backend and confidence. The result pairs the candidate list with
 * counts of eligible frames and outlines.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows;
using Dallario.Models;

namespace Dallario.Services;

internal sealed record FrameOutlinePrototypeVisualOutlineCandidate(
    string OutlineId,
    string FrameId,
    Int32Rect Bounds,
    IReadOnlyList<CaptureOutlinePoint> Points,
    string Kind,
    string Backend,
    double Confidence);

internal sealed record FrameOutlinePrototypeVisualOutlineExtractionResult(
    int EligibleFrameCount,
    int OutlineCount,
    IReadOnlyList<FrameOutlinePrototypeVisualOutlineCandidate> Outlines)
{
    /// <summary>
    /// Shared result with zero counts and an empty array, for runs that find no outlines.
    /// </summary>
    public static FrameOutlinePrototypeVisualOutlineExtractionResult Empty { get; } = new(
        0,
        0,
        Array.Empty<FrameOutlinePrototypeVisualOutlineCandidate>());
}
