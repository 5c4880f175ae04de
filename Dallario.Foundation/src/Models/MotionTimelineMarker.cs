/*
 * Validated marker for a frame range on a timeline, holding its annotation count and a center
 * position clamped to the 0 to 1 range.
 */
using System;

namespace Dallario.Models;

public sealed class MotionTimelineMarker
{
    public MotionTimelineMarker(int startFrameIndex, int endFrameIndex, int annotationCount, double normalizedCenter)
    {
        if (startFrameIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startFrameIndex), "Start frame index cannot be negative.");
        }

        // A single-frame marker has equal start and end; only a reversed range is rejected.
        if (endFrameIndex < startFrameIndex)
        {
            throw new ArgumentOutOfRangeException(nameof(endFrameIndex), "End frame index cannot be earlier than the start frame index.");
        }

        if (annotationCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(annotationCount), "Annotation count cannot be negative.");
        }

        StartFrameIndex = startFrameIndex;
        EndFrameIndex = endFrameIndex;
        AnnotationCount = annotationCount;
        // Clamped rather than rejected, so 1.3 becomes 1 and -0.2 becomes 0.
        NormalizedCenter = Math.Clamp(normalizedCenter, 0d, 1d);
    }

    public int StartFrameIndex { get; }

    public int EndFrameIndex { get; }

    public int AnnotationCount { get; }

    public double NormalizedCenter { get; }

    public bool HasAnnotations => AnnotationCount > 0;

    /// <summary>
    /// Indices are zero-based, so they are shown plus one: start 4 and end 6 read as frames 5-7.
    /// </summary>
    public string ToolTipText => StartFrameIndex == EndFrameIndex
        ? $"Jump to frame {StartFrameIndex + 1} with motion markup."
        : $"Jump to frames {StartFrameIndex + 1}-{EndFrameIndex + 1}; this range contains motion markup.";
}
