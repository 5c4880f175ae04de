/*
 * Decides what the comparison panel shows. The checks run in a fixed order: an active motion
 * session first, then a missing previous capture, and only then the reference capture with its
 * summary. Any state that disables comparison also forces compare mode off.
 */
using System;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed record EditorComparisonWorkflowState(
    bool HasComparisonCapture,
    System.Windows.Media.Imaging.BitmapSource? ComparisonCaptureImage,
    string ComparisonSummary,
    bool IsCompareMode);

internal sealed class EditorComparisonWorkflowStateService
{
    private readonly CapturePresentationService _capturePresentationService;

    public EditorComparisonWorkflowStateService(CapturePresentationService capturePresentationService)
    {
        _capturePresentationService = capturePresentationService
            ?? throw new ArgumentNullException(nameof(capturePresentationService));
    }

    public EditorComparisonWorkflowState Create(
        bool hasActiveMotionSession,
        CaptureSnapshot? previousCapture,
        bool isCompareMode)
    {
        // This check comes first, so a motion session blocks comparison even when a previous
        // capture exists and compare mode was requested.
        if (hasActiveMotionSession)
        {
            return new EditorComparisonWorkflowState(
                HasComparisonCapture: false,
                ComparisonCaptureImage: null,
                ComparisonSummary: "Compare is unavailable while reviewing a motion session.",
                IsCompareMode: false);
        }

        // With nothing to compare against, compare mode is switched off whatever the caller passed
        // in.
        if (previousCapture is null)
        {
            return new EditorComparisonWorkflowState(
                HasComparisonCapture: false,
                ComparisonCaptureImage: null,
                ComparisonSummary: "No comparison capture loaded.",
                IsCompareMode: false);
        }

        return new EditorComparisonWorkflowState(
            HasComparisonCapture: true,
            ComparisonCaptureImage: isCompareMode ? previousCapture.Image : previousCapture.PreviewImage,
            ComparisonSummary: $"Reference: {_capturePresentationService.FormatSummary(previousCapture)}",
            IsCompareMode: isCompareMode);
    }
}
