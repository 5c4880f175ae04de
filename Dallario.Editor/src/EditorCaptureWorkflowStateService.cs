/*
 * Builds the editor's capture view-state records for four cases: a still snapshot, an empty still
 * session, a preview-only update, or a motion session. Each factory fills every field of its
 * record, so a caller can swap in the new record as a whole. Still summaries come from
 * CapturePresentationService, while the motion summary is built here as an invariant-culture
 * string. Both the still and motion factories reset the saved-file text to the unsaved
 * placeholder, so a fresh capture never shows an earlier file path.
 */
using System;
using System.Windows.Media.Imaging;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed record EditorStillCaptureWorkflowState(
    bool HasCapture,
    bool HasActiveMotionSession,
    BitmapSource? LastCaptureImage,
    double CaptureSurfaceWidth,
    double CaptureSurfaceHeight,
    string LastCaptureSummary,
    string LastSavedFilePath);

internal sealed record EditorCapturePreviewState(
    BitmapSource? LastCaptureImage,
    double CaptureSurfaceWidth,
    double CaptureSurfaceHeight);

internal sealed record EditorMotionSessionWorkflowState(
    bool HasActiveMotionSession,
    string LastCaptureSummary,
    string LastSavedFilePath);

internal sealed class EditorCaptureWorkflowStateService
{
    /// <summary>
    /// All three factories that set LastSavedFilePath use this same text, so any new or cleared
    /// capture reads as unsaved until a save replaces the value.
    /// </summary>
    private const string DefaultUnsavedPngLabel = "No PNG file saved yet.";

    private readonly CapturePresentationService _capturePresentationService;

    public EditorCaptureWorkflowStateService(CapturePresentationService capturePresentationService)
    {
        _capturePresentationService = capturePresentationService
            ?? throw new ArgumentNullException(nameof(capturePresentationService));
    }

    public EditorStillCaptureWorkflowState CreateForStillCapture(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The surface size comes from Image.Width and Height, which are WPF device-independent
        // units, not PixelWidth and PixelHeight. For example, a 192-pixel-wide image at 192 DPI
        // gives a width of 96.
        return new EditorStillCaptureWorkflowState(
            HasCapture: true,
            HasActiveMotionSession: false,
            LastCaptureImage: snapshot.Image,
            CaptureSurfaceWidth: snapshot.Image.Width,
            CaptureSurfaceHeight: snapshot.Image.Height,
            LastCaptureSummary: _capturePresentationService.FormatSummary(snapshot),
            LastSavedFilePath: DefaultUnsavedPngLabel);
    }

    /// <summary>
    /// Zero surface size and a null image together mean there is nothing to draw.
    /// </summary>
    public EditorStillCaptureWorkflowState CreateForEmptyStillSession()
    {
        return new EditorStillCaptureWorkflowState(
            HasCapture: false,
            HasActiveMotionSession: false,
            LastCaptureImage: null,
            CaptureSurfaceWidth: 0,
            CaptureSurfaceHeight: 0,
            LastCaptureSummary: "No capture yet.",
            LastSavedFilePath: DefaultUnsavedPngLabel);
    }

    /// <summary>
    /// Only the image and the surface size change here; the capture flags, the summary and the
    /// saved-path text are not part of this record.
    /// </summary>
    public EditorCapturePreviewState CreatePreview(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        return new EditorCapturePreviewState(
            LastCaptureImage: snapshot.Image,
            CaptureSurfaceWidth: snapshot.Image.Width,
            CaptureSurfaceHeight: snapshot.Image.Height);
    }

    public EditorMotionSessionWorkflowState CreateForMotionSession(MotionCaptureSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The InvariantCulture overload formats the interpolated numbers the same way under every
        // UI culture. Duration and outcome text come from MotionReviewTextFormatter.
        var summary = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Motion: {session.Bounds.Width} x {session.Bounds.Height} Pixel. {session.FrameCount} frames in {MotionReviewTextFormatter.FormatDuration(session.Duration)} via {session.ProfileLabel}; {MotionReviewTextFormatter.FormatOutcome(session.Completion)}.");

        // This record has no image or surface size, so callers keep whatever surface they already
        // hold.
        return new EditorMotionSessionWorkflowState(
            HasActiveMotionSession: true,
            LastCaptureSummary: summary,
            LastSavedFilePath: DefaultUnsavedPngLabel);
    }
}
