/*
 * Builds the immutable record that the motion review bar shows, from the loaded motion session,
 * its optional trim range, the active frame index, the playback flag and the still-history count.
 * With a session, the trim range and then the frame index are first coerced through the playback
 * review service, so every index shown lies inside the session's frames and inside the trim. Texts
 * are formatted with the invariant culture through the review text formatter. The markup summary
 * comes from the markup session service for the coerced frame.
 */
using System.Globalization;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Values for the motion review bar. The scrub slider runs over frame indexes, so its value is
/// the active frame index.
/// </summary>
internal sealed record EditorMotionReviewState(
    bool HasActiveMotionSession,
    bool IsMotionPlaybackActive,
    bool CanExportMotion,
    int MotionFrameCount,
    int MotionFrameIndex,
    int MotionTrimStartFrameIndex,
    int MotionTrimEndFrameIndex,
    double MotionScrubMaximum,
    double MotionScrubValue,
    string MotionTrimSummary,
    string MotionPlaybackPositionLabel,
    string MotionPlaybackSummary,
    string MotionMarkupSummary);

/// <summary>
/// Holds no state of its own besides its two services, so each Create call rebuilds the whole
/// review state from its arguments alone.
/// </summary>
internal sealed class EditorMotionReviewStateService
{
    private readonly MotionPlaybackReviewService _motionPlaybackReviewService;
    private readonly MotionMarkupSessionService _motionMarkupSessionService;

    public EditorMotionReviewStateService(
        MotionPlaybackReviewService motionPlaybackReviewService,
        MotionMarkupSessionService motionMarkupSessionService)
    {
        _motionPlaybackReviewService = motionPlaybackReviewService ?? throw new ArgumentNullException(nameof(motionPlaybackReviewService));
        _motionMarkupSessionService = motionMarkupSessionService ?? throw new ArgumentNullException(nameof(motionMarkupSessionService));
    }

    /// <summary>
    /// Without a session every value is empty and playback reads as stopped; export then depends
    /// only on the still history holding two captures, the same rule as export preparation.
    /// </summary>
    public EditorMotionReviewState Create(
        MotionCaptureSession? session,
        MotionTrimRange? trimRange,
        int activeFrameIndex,
        bool isPlaybackActive,
        int captureHistoryCount)
    {
        if (session is null)
        {
            return new EditorMotionReviewState(
                HasActiveMotionSession: false,
                IsMotionPlaybackActive: false,
                CanExportMotion: captureHistoryCount >= 2,
                MotionFrameCount: 0,
                MotionFrameIndex: 0,
                MotionTrimStartFrameIndex: 0,
                MotionTrimEndFrameIndex: 0,
                MotionScrubMaximum: 0,
                MotionScrubValue: 0,
                MotionTrimSummary: "Trim: full session.",
                MotionPlaybackPositionLabel: "Frame 0/0",
                MotionPlaybackSummary: "No motion session loaded.",
                MotionMarkupSummary: _motionMarkupSessionService.CreateScopeSummary(0, 0));
        }

        var frameCount = session.FrameCount;
        // The range is coerced before the frame index because the index is then clamped into it.
        // For example, 10 frames with a trim of 2..20 gives 2..9, and an active index of 0 becomes
        // 2.
        var range = _motionPlaybackReviewService.CoerceTrimRange(session, trimRange);
        var frameIndex = _motionPlaybackReviewService.CoerceFrameIndex(session, activeFrameIndex, range);
        // The trim text uses one-based frame numbers. A range of 2..5 in a 10-frame session reads
        // "Trim: frames 3-6 of 10 (...)".
        var trimSummary = _motionPlaybackReviewService.HasTrim(session, range)
            ? string.Create(
                CultureInfo.InvariantCulture,
                $"Trim: frames {range.StartFrameIndex + 1}-{range.EndFrameIndex + 1} of {frameCount} ({range.FrameCount} frames, {MotionReviewTextFormatter.FormatDuration(_motionPlaybackReviewService.GetTrimmedDuration(session, range))}).")
            : "Trim: full session.";
        // The playback summary always describes the whole recorded session (its frame count and
        // full duration), not the trim range.
        var playbackSummary = string.Create(
            CultureInfo.InvariantCulture,
            $"{(isPlaybackActive ? "Playing" : "Paused")} · {frameCount} frames · {MotionReviewTextFormatter.FormatDuration(session.Duration)} · {session.ProfileLabel}.");

        // Export needs at least two frames inside the trim range. The scrub maximum is the last
        // frame index, floored at zero. The position label is one-based, so index 0 of 10 reads
        // "Frame 1/10".
        return new EditorMotionReviewState(
            HasActiveMotionSession: true,
            IsMotionPlaybackActive: isPlaybackActive,
            CanExportMotion: range.FrameCount >= 2,
            MotionFrameCount: frameCount,
            MotionFrameIndex: frameIndex,
            MotionTrimStartFrameIndex: range.StartFrameIndex,
            MotionTrimEndFrameIndex: Math.Max(0, range.EndFrameIndex),
            MotionScrubMaximum: Math.Max(0, frameCount - 1),
            MotionScrubValue: frameIndex,
            MotionTrimSummary: trimSummary,
            MotionPlaybackPositionLabel: frameCount == 0
                ? "Frame 0/0"
                : string.Create(CultureInfo.InvariantCulture, $"Frame {frameIndex + 1}/{frameCount}"),
            MotionPlaybackSummary: playbackSummary,
            MotionMarkupSummary: _motionMarkupSessionService.CreateScopeSummary(frameIndex, frameCount, session));
    }
}
