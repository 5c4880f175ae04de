/*
 * Turns either an active motion recording or a history of still captures into an export
 * preparation: a context with size, frame count, duration, frame delay and GIF eligibility, a
 * readable summary, and presets built from that context. TryPrepare checks the input and builds
 * the context, CreateSummary renders it as text, and the preset service receives its dimensions,
 * delay and GIF decision. EvaluatePreset then takes a context from TryPrepare and decides whether
 * a chosen preset is blocked. Apart from the injected services, the class keeps no state between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dallario.Models;
using Dallario.Services;

namespace Dallario
{
    internal sealed class EditorMotionExportWorkflowService
    {
        /// <summary>
        /// Fixed frame spacing for still-capture history: it is the reported frame delay and also
        /// drives the derived duration.
        /// </summary>
        private const int DefaultStillSessionFrameDelayMs = 450;
        private readonly MotionGifExportPolicyService _motionGifExportPolicyService;
        private readonly MotionExportPresetService _motionExportPresetService;
        private readonly MotionPlaybackReviewService _motionPlaybackReviewService;
        private readonly MotionMarkupSessionService _motionMarkupSessionService;

        /// <summary>
        /// All four services are required, and a null argument throws ArgumentNullException here
        /// rather than failing later during preparation.
        /// </summary>
        public EditorMotionExportWorkflowService(
            MotionGifExportPolicyService motionGifExportPolicyService,
            MotionExportPresetService motionExportPresetService,
            MotionPlaybackReviewService motionPlaybackReviewService,
            MotionMarkupSessionService motionMarkupSessionService)
        {
            _motionGifExportPolicyService = motionGifExportPolicyService
                ?? throw new ArgumentNullException(nameof(motionGifExportPolicyService));
            _motionExportPresetService = motionExportPresetService
                ?? throw new ArgumentNullException(nameof(motionExportPresetService));
            _motionPlaybackReviewService = motionPlaybackReviewService
                ?? throw new ArgumentNullException(nameof(motionPlaybackReviewService));
            _motionMarkupSessionService = motionMarkupSessionService
                ?? throw new ArgumentNullException(nameof(motionMarkupSessionService));
        }

        /// <summary>
        /// Returns true with a filled preparation, or false with preparation null and a user-facing
        /// failureMessage. The checks run in order, so the first unmet requirement decides the
        /// message. captureHistory must not be null even when a recording session is active.
        /// </summary>
        public bool TryPrepare(
            MotionCaptureSession? activeMotionSession,
            MotionTrimRange? activeMotionTrimRange,
            IReadOnlyList<CaptureSnapshot> captureHistory,
            CaptureSnapshot? lastCapture,
            out EditorMotionExportPreparation? preparation,
            out string? failureMessage)
        {
            ArgumentNullException.ThrowIfNull(captureHistory);

            preparation = null;
            failureMessage = null;

            // Without a recording, the history itself supplies the frames, so one capture is too
            // few to animate. With a recording, the history count is not checked.
            if (activeMotionSession is null && captureHistory.Count < 2)
            {
                failureMessage = "At least two captures are required.";
                return false;
            }

            // The export timestamp comes from the last capture; a recording session falls back on its
            // own end or start time, so the last capture is required only for still history.
            if (activeMotionSession is null && lastCapture is null)
            {
                failureMessage = "No capture is available yet.";
                return false;
            }

            EditorMotionExportContext context;
            if (activeMotionSession is not null)
            {
                // Frame count, duration, trim flag and GIF decision all use this returned range
                // rather than the raw trim argument.
                var trimRange = _motionPlaybackReviewService.CoerceTrimRange(activeMotionSession, activeMotionTrimRange);
                if (trimRange.FrameCount < 2)
                {
                    failureMessage = "At least two frames must remain inside the current trim range.";
                    return false;
                }

                context = new EditorMotionExportContext(
                    lastCapture?.CapturedAt ?? activeMotionSession.EndedAt ?? activeMotionSession.StartedAt,
                    activeMotionSession.Bounds.Width,
                    activeMotionSession.Bounds.Height,
                    trimRange.FrameCount,
                    _motionPlaybackReviewService.GetTrimmedDuration(activeMotionSession, trimRange),
                    activeMotionSession.RecommendedFrameDelayMs,
                    _motionGifExportPolicyService.Evaluate(activeMotionSession, trimRange),
                    activeMotionSession.ProfileLabel,
                    IsActiveMotionSession: true,
                    HasTrimSelection: _motionPlaybackReviewService.HasTrim(activeMotionSession, trimRange));
            }
            else
            {
                // lastCapture is non-null here because the earlier check returned false when both
                // it and the session were null.
                context = new EditorMotionExportContext(
                    lastCapture!.CapturedAt,
                    captureHistory.Max(snapshot => snapshot.Image.PixelWidth),
                    captureHistory.Max(snapshot => snapshot.Image.PixelHeight),
                    captureHistory.Count,
                    TimeSpan.FromMilliseconds(Math.Max(0, (captureHistory.Count - 1) * DefaultStillSessionFrameDelayMs)),
                    DefaultStillSessionFrameDelayMs,
                    MotionGifExportDecision.Available,
                    ProfileLabel: "Session history",
                    IsActiveMotionSession: false,
                    HasTrimSelection: false);
            }

            // Presets are derived only from the context's dimensions, frame delay and GIF
            // decision.
            preparation = new EditorMotionExportPreparation(
                context,
                CreateSummary(context),
                _motionExportPresetService.BuildPresets(
                    context.PixelWidth,
                    context.PixelHeight,
                    context.FrameDelayMs,
                    context.GifDecision));
            return true;
        }

        /// <summary>
        /// Only GIF presets can be blocked. A GIF preset is blocked if either the preset itself or
        /// the context's GIF decision reports it unavailable, and any other format passes with null
        /// message and next step.
        /// </summary>
        public EditorMotionExportPresetEvaluation EvaluatePreset(
            EditorMotionExportContext context,
            MotionExportPreset preset)
        {
            ArgumentNullException.ThrowIfNull(preset);

            var isBlocked = preset.Format == MotionExportFormat.Gif
                && (!preset.IsAvailable || !context.GifDecision.IsAvailable);

            if (!isBlocked)
            {
                return new EditorMotionExportPresetEvaluation(false, null, null);
            }

            // The message prefers the decision's availability message, then its description, then
            // the preset's own message, then a fixed text. The next step prefers the decision's
            // next step, then the preset's message, then a fixed text.
            return new EditorMotionExportPresetEvaluation(
                true,
                context.GifDecision.AvailabilityMessage
                    ?? context.GifDecision.Description
                    ?? preset.AvailabilityMessage
                    ?? "GIF export is intentionally limited for this motion selection.",
                context.GifDecision.NextStep
                    ?? preset.AvailabilityMessage
                    ?? "Export this recording as MP4, or tighten the current trim range before trying GIF again.");
        }

        /// <summary>
        /// Builds one line of source, frame count, duration, playback rate and trim state, then
        /// appends any notes separated by spaces.
        /// </summary>
        private string CreateSummary(EditorMotionExportContext context)
        {
            // For still history the summary says "Still-capture session" and does not use the
            // context's ProfileLabel.
            var sourceLabel = context.IsActiveMotionSession
                ? context.ProfileLabel
                : "Still-capture session";
            var selectionLabel = context.HasTrimSelection ? "trimmed selection" : "full selection";
            var baseSummary =
                $"{sourceLabel} · {context.FrameCount} frames · {MotionReviewTextFormatter.FormatDuration(context.Duration)} · {1000d / context.FrameDelayMs:0.#} fps review cadence · {selectionLabel}.";
            var notes = new List<string>();

            // When GIF is unavailable, the note explains why; otherwise it describes GIF timing
            // for this delay. Blank texts are skipped.
            if (!context.GifDecision.IsAvailable)
            {
                if (!string.IsNullOrWhiteSpace(context.GifDecision.Description))
                {
                    notes.Add(context.GifDecision.Description);
                }

                if (!string.IsNullOrWhiteSpace(context.GifDecision.AvailabilityMessage))
                {
                    notes.Add(context.GifDecision.AvailabilityMessage);
                }
            }
            else
            {
                var timingNote = _motionExportPresetService.CreateGifTimingNote(context.FrameDelayMs);
                if (!string.IsNullOrWhiteSpace(timingNote))
                {
                    notes.Add(timingNote);
                }
            }

            // Only recordings get a markup note, and it reflects whether the markup session
            // service currently reports markup.
            if (context.IsActiveMotionSession)
            {
                notes.Add(_motionMarkupSessionService.HasMarkup
                    ? "Frame markup anchors to selected frames and can stay visible for a bounded duration."
                    : "Motion markup is currently off.");
            }

            // With no notes the base summary is returned unchanged. Otherwise the joined text is
            // formatted with the invariant culture.
            return notes.Count == 0
                ? baseSummary
                : string.Create(CultureInfo.InvariantCulture, $"{baseSummary} {string.Join(" ", notes)}");
        }
    }
}
