/*
 * Derives the guide and motion panel state from either an active motion session or the
 * still-capture counts. That state covers which actions are enabled, the counts and summary texts,
 * and the follow-up actions the shell should take. The record only carries values.
 * EditorGuideWorkflowStateService computes them and holds no state beyond the review service it
 * uses to detect a trim.
 */
using System;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// The Should* members tell the caller what to do next rather than describe the panel: close the
/// builder, reset the guide document, or sync the guide selection.
/// </summary>
internal sealed record EditorGuideWorkflowState(
    bool CanOpenGuideBuilder,
    bool CanExportGuide,
    bool CanExportMotion,
    bool CanResetGuide,
    int GuideSessionItemCount,
    string GuideBuilderSummary,
    string MotionSessionCountLabel,
    string MotionActionSummary,
    string GuideSummary,
    bool ShouldCloseGuideBuilder,
    bool ShouldResetGuideDocument,
    bool ShouldSyncGuideSelection);

internal sealed class EditorGuideWorkflowStateService
{
    private readonly MotionPlaybackReviewService _motionPlaybackReviewService;

    public EditorGuideWorkflowStateService(
        MotionPlaybackReviewService motionPlaybackReviewService)
    {
        _motionPlaybackReviewService = motionPlaybackReviewService ?? throw new ArgumentNullException(nameof(motionPlaybackReviewService));
    }

    public EditorGuideWorkflowState CreateForMotionSession(
        MotionCaptureSession session,
        MotionTrimRange trimRange,
        int annotatedFramesInTrimRange)
    {
        ArgumentNullException.ThrowIfNull(session);

        // hasTrim chooses between trimmed and full-session wording. For example, 12 of 40 frames
        // gives the label "12/40f", while an untrimmed 40-frame session gives "40f".
        var hasTrim = _motionPlaybackReviewService.HasTrim(session, trimRange);
        // During a motion session every guide action is off and the builder is told to close.
        // Motion export needs at least two frames in the trim range, whatever the full session
        // holds.
        return new EditorGuideWorkflowState(
            CanOpenGuideBuilder: false,
            CanExportGuide: false,
            CanExportMotion: trimRange.FrameCount >= 2,
            CanResetGuide: false,
            GuideSessionItemCount: 0,
            GuideBuilderSummary: "Guide builder is unavailable while a motion session is active.",
            MotionSessionCountLabel: hasTrim
                ? $"{trimRange.FrameCount}/{session.FrameCount}f"
                : $"{session.FrameCount}f",
            MotionActionSummary: hasTrim
                ? $"Motion export: {trimRange.FrameCount} trimmed frames selected from {session.FrameCount} total frames; {annotatedFramesInTrimRange} frame(s) carry frame-scoped markup."
                : $"Motion export: {session.FrameCount} frames available in the active motion session; {annotatedFramesInTrimRange} frame(s) carry frame-scoped markup.",
            GuideSummary: $"Motion: {session.FrameCount} frames · {MotionReviewTextFormatter.FormatDuration(session.Duration)} · {session.ProfileLabel}.",
            ShouldCloseGuideBuilder: true,
            ShouldResetGuideDocument: false,
            ShouldSyncGuideSelection: false);
    }

    public EditorGuideWorkflowState CreateForStillSession(
        int guideStepCount,
        int captureHistoryCount)
    {
        // Opening the builder and resetting need one capture, guide export needs two steps, and
        // motion export needs two captures. With 3 captures and 1 step, everything except guide
        // export is enabled.
        var canOpenGuideBuilder = captureHistoryCount > 0;
        var canExportGuide = guideStepCount >= 2;
        var canExportMotion = captureHistoryCount >= 2;
        var canResetGuide = captureHistoryCount > 0;
        var guideSessionItemCount = guideStepCount;
        // Arm order matters: the guarded 0 arm must come before the plain 0 arm. So 0 steps with 0
        // captures reads as waiting, while 0 steps with 3 captures points to Reset Guide.
        var guideBuilderSummary = guideStepCount switch
        {
            0 when captureHistoryCount == 0 => "Guide builder: waiting for captures.",
            0 => "Guide builder: no steps are currently selected. Reset Guide to restore the still-session steps.",
            1 => "Guide builder: 1 step is ready. Add another capture or keep authoring details.",
            _ => $"Guide builder: {guideStepCount} ordered steps are ready for self-contained HTML export."
        };
        // Zero captures give an empty label rather than "0".
        var motionSessionCountLabel = captureHistoryCount > 0
            ? captureHistoryCount.ToString()
            : string.Empty;
        var motionActionSummary = captureHistoryCount switch
        {
            0 => "Motion: waiting for more captures.",
            1 => "Motion: 1 capture is currently in the session. Add another one to export motion.",
            _ => $"Motion: {captureHistoryCount} captures are currently available for session-local GIF or MP4 export."
        };
        // Uses the same guarded-zero ordering as the builder summary, separating an empty history
        // from a history with no selected steps.
        var guideSummary = guideStepCount switch
        {
            0 when captureHistoryCount == 0 => "Guide: waiting for more captures.",
            0 => "Guide: still captures are available, but no guide steps are currently selected.",
            1 => "Guide: 1 authored step is ready in More Tools.",
            _ => $"Guide: {guideStepCount} authored steps are ready in More Tools."
        };

        // An empty history closes the builder and resets the document. Selection is synced only
        // when at least one step exists.
        return new EditorGuideWorkflowState(
            CanOpenGuideBuilder: canOpenGuideBuilder,
            CanExportGuide: canExportGuide,
            CanExportMotion: canExportMotion,
            CanResetGuide: canResetGuide,
            GuideSessionItemCount: guideSessionItemCount,
            GuideBuilderSummary: guideBuilderSummary,
            MotionSessionCountLabel: motionSessionCountLabel,
            MotionActionSummary: motionActionSummary,
            GuideSummary: guideSummary,
            ShouldCloseGuideBuilder: captureHistoryCount == 0,
            ShouldResetGuideDocument: captureHistoryCount == 0,
            ShouldSyncGuideSelection: guideStepCount > 0);
    }
}
