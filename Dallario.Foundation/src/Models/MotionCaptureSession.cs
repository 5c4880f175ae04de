using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace Dallario.Models;

/// <summary>
/// A selectable capture-throughput/privacy profile.
/// </summary>
public sealed record MotionCaptureProfile(
    string Key,
    string Label,
    string Description,
    int FrameIntervalMs,
    int MaxRegionPixels,
    long MaxSessionBytes,
    long MinFreeDiskSpaceBytes)
{
    /// <summary>
    /// Title-case presentation string, e.g. "2 FPS · Balanced" — FPS first so the numeric
    /// scale reads naturally, label second. Custom profiles already render the rate inside
    /// <see cref="Label"/>, so their name is used as-is.
    /// </summary>
    public string PickerLabel
    {
        get
        {
            // For example, 500 ms gives 2 FPS and 300 ms gives 3.3 FPS after the format below.
            double fps = 1000.0 / FrameIntervalMs;

            // The prefix match ignores case.
            if (Key.StartsWith("custom:", StringComparison.OrdinalIgnoreCase))
            {
                return Label;
            }

            // Invariant culture keeps the decimal point from becoming a comma in some locales.
            return string.Create(CultureInfo.InvariantCulture, $"{fps:0.#} FPS · {Label}");
        }
    }
}

/// <summary>
/// One retained frame within a motion capture session.
/// </summary>
public sealed record MotionCaptureFrameInfo(
    string FileName,
    DateTimeOffset CapturedAt,
    long OffsetMilliseconds);

/// <summary>
/// An active or completed motion capture session. <see cref="Completion"/> records how the
/// session ended, together with <see cref="CompletionMessage"/>.
/// </summary>
public sealed record MotionCaptureSession(
    MotionCaptureHandoffDescriptor Descriptor,
    Int32Rect Bounds,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    int TargetFrameIntervalMs,
    string ProfileKey,
    string ProfileLabel,
    string ProfileDescription,
    long SessionBytes,
    long MaxSessionBytes,
    long MinFreeDiskSpaceBytes,
    MotionCaptureCompletion Completion,
    string CompletionMessage,
    IReadOnlyList<MotionCaptureFrameInfo> Frames)
{
    public int FrameCount => Frames.Count;

    /// <summary>
    /// Estimated cost of fully decoding and playing back this session (4 bytes per pixel
    /// per frame).
    /// </summary>
    public long EstimatedDecodedFrameBytes =>
        FrameCount == 0 || Bounds.Width <= 0 || Bounds.Height <= 0
            ? 0
            : (long)Bounds.Width * Bounds.Height * 4 * FrameCount;

    /// <summary>
    /// A finished session uses the wall-clock span. An open one uses the last frame's offset,
    /// clamped so a negative offset reads as zero.
    /// </summary>
    public TimeSpan Duration => EndedAt is { } ended
        ? ended - StartedAt
        : Frames.Count == 0 ? TimeSpan.Zero : TimeSpan.FromMilliseconds(
            Math.Max(0, Frames[^1].OffsetMilliseconds));

    /// <summary>
    /// Average real capture interval between frames, at least one millisecond; falls back
    /// to the target interval when there are fewer than two frames.
    /// </summary>
    public int RecommendedFrameDelayMs
    {
        get
        {
            if (Frames.Count < 2)
            {
                // The clamp keeps a zero or negative target from producing a non-positive playback
                // delay.
                return Math.Max(1, TargetFrameIntervalMs);
            }

            // Divides by the gaps between frames, not the frame count. For example, 5 frames over
            // 2000 ms gives 2000 / 4 = 500 ms. For an ended session the duration also includes any
            // time after the last frame.
            double average = Duration.TotalMilliseconds / (Frames.Count - 1);
            return Math.Max(1, (int)Math.Round(average));
        }
    }
}
