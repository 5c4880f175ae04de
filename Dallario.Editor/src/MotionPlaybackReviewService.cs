using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Trim, step and clamp rules for reviewing a motion session. Trim ranges are inclusive frame
/// indexes; every result lies inside the session's frames, and an empty session gives
/// MotionTrimRange.Empty and frame 0. The rules work on the frame count alone.
/// </summary>
public sealed class MotionPlaybackReviewService
{
    public MotionTrimRange CreateFullTrimRange(MotionCaptureSession session)
        => CreateFullTrimRange(session.FrameCount);

    /// <summary>
    /// A null range means the whole session; the start is clamped into the frames and the end into
    /// start..last, the same rule as the GIF export policy.
    /// </summary>
    public MotionTrimRange CoerceTrimRange(MotionCaptureSession session, MotionTrimRange? trimRange)
        => CoerceTrimRange(session.FrameCount, trimRange);

    public MotionTrimRange SetTrimStart(MotionCaptureSession session, MotionTrimRange? trimRange, int frameIndex)
        => SetTrimStart(session.FrameCount, trimRange, frameIndex);

    public MotionTrimRange SetTrimEnd(MotionCaptureSession session, MotionTrimRange? trimRange, int frameIndex)
        => SetTrimEnd(session.FrameCount, trimRange, frameIndex);

    public int StepFrameIndex(MotionCaptureSession session, int currentFrameIndex, int step, bool loop, MotionTrimRange trimRange)
        => StepFrameIndex(session.FrameCount, currentFrameIndex, step, loop, trimRange);

    public int CoerceFrameIndex(MotionCaptureSession session, int frameIndex, MotionTrimRange trimRange)
        => CoerceFrameIndex(session.FrameCount, frameIndex, trimRange);

    public bool HasTrim(MotionCaptureSession session, MotionTrimRange trimRange)
        => HasTrim(session.FrameCount, trimRange);

    /// <summary>
    /// The whole session keeps its recorded duration; a trimmed range spans the time from its
    /// first to its last frame.
    /// </summary>
    public TimeSpan GetTrimmedDuration(MotionCaptureSession session, MotionTrimRange trimRange)
    {
        var range = CoerceTrimRange(session.FrameCount, trimRange);
        if (range.FrameCount == 0)
        {
            return TimeSpan.Zero;
        }

        if (!HasTrim(session.FrameCount, range))
        {
            return session.Duration;
        }

        var spanMilliseconds = session.Frames[range.EndFrameIndex].OffsetMilliseconds
            - session.Frames[range.StartFrameIndex].OffsetMilliseconds;
        return TimeSpan.FromMilliseconds(Math.Max(0, spanMilliseconds));
    }

    internal static MotionTrimRange CreateFullTrimRange(int frameCount)
        => frameCount <= 0 ? MotionTrimRange.Empty : new MotionTrimRange(0, frameCount - 1);

    internal static MotionTrimRange CoerceTrimRange(int frameCount, MotionTrimRange? trimRange)
    {
        if (frameCount <= 0)
        {
            return MotionTrimRange.Empty;
        }

        if (trimRange is null)
        {
            return CreateFullTrimRange(frameCount);
        }

        var startFrameIndex = Math.Clamp(trimRange.StartFrameIndex, 0, frameCount - 1);
        var endFrameIndex = Math.Clamp(trimRange.EndFrameIndex, startFrameIndex, frameCount - 1);
        return new MotionTrimRange(startFrameIndex, endFrameIndex);
    }

    /// <summary>
    /// Moves the start to the frame; an end before it follows, so start never passes end.
    /// </summary>
    internal static MotionTrimRange SetTrimStart(int frameCount, MotionTrimRange? trimRange, int frameIndex)
    {
        if (frameCount <= 0)
        {
            return MotionTrimRange.Empty;
        }

        var range = CoerceTrimRange(frameCount, trimRange);
        var startFrameIndex = Math.Clamp(frameIndex, 0, frameCount - 1);
        return new MotionTrimRange(startFrameIndex, Math.Max(range.EndFrameIndex, startFrameIndex));
    }

    /// <summary>
    /// Moves the end to the frame; a start after it follows, so end never falls before start.
    /// </summary>
    internal static MotionTrimRange SetTrimEnd(int frameCount, MotionTrimRange? trimRange, int frameIndex)
    {
        if (frameCount <= 0)
        {
            return MotionTrimRange.Empty;
        }

        var range = CoerceTrimRange(frameCount, trimRange);
        var endFrameIndex = Math.Clamp(frameIndex, 0, frameCount - 1);
        return new MotionTrimRange(Math.Min(range.StartFrameIndex, endFrameIndex), endFrameIndex);
    }

    /// <summary>
    /// Steps inside the trim range. Past an edge it wraps to the other edge when looping and
    /// otherwise stays on the edge, so an unchanged index tells the caller the end was reached.
    /// </summary>
    internal static int StepFrameIndex(int frameCount, int currentFrameIndex, int step, bool loop, MotionTrimRange trimRange)
    {
        var range = CoerceTrimRange(frameCount, trimRange);
        if (range.FrameCount == 0)
        {
            return 0;
        }

        var nextFrameIndex = CoerceFrameIndex(frameCount, currentFrameIndex, range) + step;
        if (nextFrameIndex > range.EndFrameIndex)
        {
            return loop ? range.StartFrameIndex : range.EndFrameIndex;
        }

        if (nextFrameIndex < range.StartFrameIndex)
        {
            return loop ? range.EndFrameIndex : range.StartFrameIndex;
        }

        return nextFrameIndex;
    }

    internal static int CoerceFrameIndex(int frameCount, int frameIndex, MotionTrimRange trimRange)
    {
        var range = CoerceTrimRange(frameCount, trimRange);
        return range.FrameCount == 0
            ? 0
            : Math.Clamp(frameIndex, range.StartFrameIndex, range.EndFrameIndex);
    }

    internal static bool HasTrim(int frameCount, MotionTrimRange trimRange)
    {
        if (frameCount <= 0)
        {
            return false;
        }

        var range = CoerceTrimRange(frameCount, trimRange);
        return range.StartFrameIndex > 0 || range.EndFrameIndex < frameCount - 1;
    }
}
