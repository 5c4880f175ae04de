/*
 * Turns the capture window's current flags into one ControlCaptureSurfaceUiState record covering
 * the mode toggles, the visibility and enablement of each control, the tooltips, and the
 * motion-recording summary, plus a short status line after a mode change. The rules come in a
 * fixed order of priority. While recording is active, Video is shown as the mode and the image
 * controls are hidden. While capture actions are blocked, the blocking message replaces the
 * tooltips, and blocking or recording each disables the capture controls. Summary text is built
 * only while recording, by delegating to MotionRecordingPresentationService.
 */
using System;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Owns capture-surface presentation decisions such as delayed/custom cadence visibility,
/// blocked-region messaging, mode availability, and motion-recording summary presentation.
/// </summary>
internal sealed class ControlCaptureSurfacePresentationService
{
    /// <summary>
    /// Used only for the recording summary text; a default instance is created when none is
    /// supplied.
    /// </summary>
    private readonly MotionRecordingPresentationService _motionRecordingPresentationService;

    public ControlCaptureSurfacePresentationService(
        MotionRecordingPresentationService? motionRecordingPresentationService = null)
    {
        _motionRecordingPresentationService =
            motionRecordingPresentationService ?? new MotionRecordingPresentationService();
    }

    public ControlCaptureSurfaceUiState CreateUiState(
        ControlCaptureMode selectedMode,
        bool isMotionRecording,
        bool blocksCaptureActions,
        string? blockingMessage,
        bool isCustomMotionProfileSelection,
        string? motionRecordingProfileLabel,
        TimeSpan motionRecordingElapsed,
        int motionRecordingFrameCount)
    {
        // Recording overrides the user's choice: with selectedMode Image and isMotionRecording
        // true, the presented mode is Video, so IsVideoModeSelected is true and both image panels
        // collapse.
        var presentedMode = isMotionRecording
            ? ControlCaptureMode.Video
            : selectedMode;
        // The blocking message takes precedence over the recording lock text, which takes
        // precedence over the plain label; a null blockingMessage while blocked yields a null
        // tooltip.
        var delayToolTip = blocksCaptureActions
            ? blockingMessage
            : isMotionRecording
                ? "Capture delay is locked while motion capture is recording."
                : "Capture delay";
        var regionPresetToolTip = blocksCaptureActions
            ? blockingMessage
            : isMotionRecording
                ? "Region size presets are locked while motion capture is recording."
                : "Region size preset";
        var motionProfileToolTip = blocksCaptureActions
            ? blockingMessage
            : isMotionRecording
                ? "Video quality is locked while motion capture is recording."
                : "Video quality preset";
        var customFramesPerSecondToolTip = blocksCaptureActions
            ? blockingMessage
            : isMotionRecording
                ? "Custom FPS is locked while motion capture is recording."
                : "Custom video cadence";
        // Skipped entirely when not recording, so the presentation service is never called with
        // idle values; a null profile label is passed as an empty string.
        var summaryPresentation = isMotionRecording
            ? _motionRecordingPresentationService.CreateSummary(
                motionRecordingProfileLabel ?? string.Empty,
                motionRecordingElapsed,
                motionRecordingFrameCount)
            : string.Empty;

        // Video mode stays enabled in every case, and only Image mode is disabled during
        // recording. All capture-setting controls except the mode toggles are enabled only when
        // neither recording nor blocking applies, and the profiles tooltip has no
        // recording-specific text. Custom FPS visibility depends only on whether a custom profile
        // is selected, so during recording it can remain visible while disabled.
        return new ControlCaptureSurfaceUiState(
            IsImageModeSelected: presentedMode == ControlCaptureMode.Image,
            IsVideoModeSelected: presentedMode == ControlCaptureMode.Video,
            IsImageModeEnabled: !isMotionRecording,
            IsVideoModeEnabled: true,
            ImageCaptureActionVisibility:
                presentedMode == ControlCaptureMode.Image
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed,
            ImageCaptureSettingsVisibility:
                presentedMode == ControlCaptureMode.Image
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed,
            VideoCaptureActionVisibility:
                presentedMode == ControlCaptureMode.Video
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed,
            VideoCaptureSettingsVisibility:
                presentedMode == ControlCaptureMode.Video
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed,
            IsCaptureProfilesEnabled: !isMotionRecording && !blocksCaptureActions,
            CaptureProfilesToolTip: blocksCaptureActions
                ? blockingMessage
                : "Save or reuse named still-capture profiles",
            StartMotionCaptureVisibility:
                isMotionRecording
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible,
            StopMotionCaptureVisibility:
                isMotionRecording
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed,
            IsStartRegionCaptureEnabled: !isMotionRecording && !blocksCaptureActions,
            IsCaptureActiveWindowEnabled: !isMotionRecording && !blocksCaptureActions,
            IsCaptureFullscreenEnabled: !isMotionRecording && !blocksCaptureActions,
            IsRegionPresetEnabled: !isMotionRecording && !blocksCaptureActions,
            RegionPresetToolTip: regionPresetToolTip,
            IsDelayEnabled: !isMotionRecording && !blocksCaptureActions,
            DelayToolTip: delayToolTip,
            IsMotionProfileEnabled: !isMotionRecording && !blocksCaptureActions,
            MotionProfileToolTip: motionProfileToolTip,
            CustomFramesPerSecondVisibility:
                isCustomMotionProfileSelection
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed,
            IsCustomFramesPerSecondEnabled: !isMotionRecording && !blocksCaptureActions,
            CustomFramesPerSecondToolTip: customFramesPerSecondToolTip,
            MotionRecordingSummaryVisibility:
                isMotionRecording
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed,
            MotionRecordingSummaryText: summaryPresentation,
            MotionRecordingBadgeVisibility:
                isMotionRecording
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed,
            MotionRecordingBadgeText: isMotionRecording ? "Recording" : string.Empty);
    }

    /// <summary>
    /// Returns the blocking message when actions are blocked. The null-forgiving operator only
    /// silences the compiler, so callers must pass a non-null message whenever blocksCaptureActions
    /// is true, or null comes back.
    /// </summary>
    public string CreateModeChangedStatusText(
        ControlCaptureMode selectedMode,
        bool blocksCaptureActions,
        string? blockingMessage)
    {
        if (blocksCaptureActions)
            return blockingMessage!;

        // Any mode other than Image, not just Video, gets the video wording. Unlike CreateUiState,
        // the recording state is not considered here.
        return selectedMode == ControlCaptureMode.Image
            ? "Image capture actions are ready."
            : "Video capture actions are ready.";
    }

}
