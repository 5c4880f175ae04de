using System.Windows;

namespace Dallario;

/// <summary>
/// Explicit presentation state for the left-panel capture surface. This keeps mode-driven
/// visibility/enablement decisions out of the broader ControlWindow presentation projection.
/// </summary>
internal sealed record ControlCaptureSurfaceUiState(
    bool IsImageModeSelected,
    bool IsVideoModeSelected,
    bool IsImageModeEnabled,
    bool IsVideoModeEnabled,
    Visibility ImageCaptureActionVisibility,
    Visibility ImageCaptureSettingsVisibility,
    Visibility VideoCaptureActionVisibility,
    Visibility VideoCaptureSettingsVisibility,
    bool IsCaptureProfilesEnabled,
    string? CaptureProfilesToolTip,
    Visibility StartMotionCaptureVisibility,
    Visibility StopMotionCaptureVisibility,
    bool IsStartRegionCaptureEnabled,
    bool IsCaptureActiveWindowEnabled,
    bool IsCaptureFullscreenEnabled,
    bool IsRegionPresetEnabled,
    string? RegionPresetToolTip,
    bool IsDelayEnabled,
    string? DelayToolTip,
    bool IsMotionProfileEnabled,
    string? MotionProfileToolTip,
    Visibility CustomFramesPerSecondVisibility,
    bool IsCustomFramesPerSecondEnabled,
    string? CustomFramesPerSecondToolTip,
    Visibility MotionRecordingSummaryVisibility,
    string? MotionRecordingSummaryText,
    Visibility MotionRecordingBadgeVisibility,
    string? MotionRecordingBadgeText);
