/*
 * Carries the measured facts about one motion export (size, frame count, timing, GIF eligibility,
 * source kind and trim state) for summaries and presets.
 */
using System;
using Dallario.Models;

namespace Dallario
{
    internal sealed record EditorMotionExportContext(
        DateTimeOffset ExportedAt,
        int PixelWidth,
        int PixelHeight,
        int FrameCount,
        TimeSpan Duration,
        int FrameDelayMs,
        MotionGifExportDecision GifDecision,
        string ProfileLabel,
        bool IsActiveMotionSession,
        bool HasTrimSelection);
}
