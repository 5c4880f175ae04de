/*
 * Snapshot of the annotation entries attached to one frame, copied into arrays at construction so
 * later changes to the source sequence do not show through.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dallario.Models;

public sealed class MotionFrameMarkup
{
    public MotionFrameMarkup(int frameIndex, IEnumerable<MotionAnnotationEntry> entries)
    {
        if (frameIndex < 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(frameIndex), "Frame index cannot be negative.");
        }

        System.ArgumentNullException.ThrowIfNull(entries);

        FrameIndex = frameIndex;
        Entries = entries.ToArray();
        // Projected once so that Annotations stays index-aligned with Entries.
        Annotations = Entries.Select(entry => entry.Annotation).ToArray();
    }

    public int FrameIndex { get; }

    public IReadOnlyList<MotionAnnotationEntry> Entries { get; }

    public IReadOnlyList<AnnotationElement> Annotations { get; }

    public int AnnotationCount => Annotations.Count;
}
