/*
 * Inclusive frame range; Empty puts end -1 below start 0, so its FrameCount is 0.
 */
using System.Runtime.CompilerServices;

namespace Dallario.Models;

public sealed record MotionTrimRange(int StartFrameIndex, int EndFrameIndex)
{
    public static MotionTrimRange Empty { get; } = new(0, -1);

    public int FrameCount => EndFrameIndex < StartFrameIndex ? 0 : EndFrameIndex - StartFrameIndex + 1;
}
