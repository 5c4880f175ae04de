using System.Globalization;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Status text and dispatch decisions for the control window's capture, motion and repeat
/// requests; it does no I/O, the window and its controllers send the requests.
/// </summary>
internal sealed class ControlWindowWorkflowService
{
    private const string CaptureHostName = "Dallario.Capture";
    private readonly MotionCaptureProfileService _motionCaptureProfileService;
    private readonly MotionRecordingPresentationService _motionRecordingPresentationService;
    private readonly RepeatableStillCaptureRequestService _repeatableStillCaptureRequestService;

    public ControlWindowWorkflowService(
        MotionCaptureProfileService motionCaptureProfileService,
        MotionRecordingPresentationService motionRecordingPresentationService,
        RepeatableStillCaptureRequestService repeatableStillCaptureRequestService)
    {
        _motionCaptureProfileService = motionCaptureProfileService ?? throw new ArgumentNullException(nameof(motionCaptureProfileService));
        _motionRecordingPresentationService = motionRecordingPresentationService ?? throw new ArgumentNullException(nameof(motionRecordingPresentationService));
        _repeatableStillCaptureRequestService = repeatableStillCaptureRequestService ?? throw new ArgumentNullException(nameof(repeatableStillCaptureRequestService));
    }

    /// <summary>
    /// A fixed-size label, when given, names the preset, e.g. "Requesting region capture
    /// (Widescreen · 1280 x 720) from Dallario.Capture in 3 s...".
    /// </summary>
    public ControlCaptureDispatchPlan CreateStillCapturePlan(CaptureMode mode, int delaySeconds, string? fixedRegionLabel)
    {
        var target = string.IsNullOrWhiteSpace(fixedRegionLabel)
            ? $"{FormatModeName(mode)} capture"
            : $"{FormatModeName(mode)} capture ({fixedRegionLabel})";
        return new ControlCaptureDispatchPlan(true, CreateRequestingStatusText(target, delaySeconds));
    }

    public ControlCaptureDispatchPlan CreateMotionCapturePlan(int delaySeconds, string profileLabel)
    {
        var target = string.IsNullOrWhiteSpace(profileLabel)
            ? "motion capture"
            : $"{profileLabel} motion capture";
        return new ControlCaptureDispatchPlan(true, CreateRequestingStatusText(target, delaySeconds));
    }

    /// <summary>
    /// Availability is decided by the same request service the capture host uses, so Control
    /// refuses exactly what the host would refuse.
    /// </summary>
    public ControlCaptureDispatchPlan CreatePreviousRegionPlan(RepeatableStillCaptureState state, int delaySeconds)
    {
        ArgumentNullException.ThrowIfNull(state);

        var request = _repeatableStillCaptureRequestService.CreatePreviousRegionRequest(state, delaySeconds);
        if (request is null)
        {
            return new ControlCaptureDispatchPlan(false, "No previous region is available yet.");
        }

        return new ControlCaptureDispatchPlan(
            true,
            CreateRequestingStatusText($"previous region capture ({DescribeBounds(request)})", request.DelaySeconds));
    }

    public ControlCaptureDispatchPlan CreateRepeatLastPlan(RepeatableStillCaptureState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        var request = _repeatableStillCaptureRequestService.CreateRepeatLastRequest(state);
        if (request is null)
        {
            return new ControlCaptureDispatchPlan(false, "No repeatable still capture is available yet.");
        }

        return new ControlCaptureDispatchPlan(
            true,
            $"Repeating the last still capture ({DescribeRequest(request)}) in {CaptureHostName}...");
    }

    /// <summary>
    /// Mode and delay come from the saved profile, named in the status text.
    /// </summary>
    public ControlCaptureDispatchPlan CreateStillCaptureProfilePlan(StillCaptureProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        return new ControlCaptureDispatchPlan(
            true,
            CreateRequestingStatusText($"{FormatModeName(profile.Mode)} capture for profile '{profile.Name}'", profile.DelaySeconds));
    }

    /// <summary>
    /// While recording both repeat buttons are locked; otherwise each is enabled only when its
    /// request can be built from the saved state.
    /// </summary>
    public ControlRepeatableCaptureUiState CreateRepeatableCaptureUiState(RepeatableStillCaptureState state, bool isMotionRecording)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (isMotionRecording)
        {
            return new ControlRepeatableCaptureUiState(
                false,
                "Previous-region capture is locked while motion capture is recording.",
                false,
                "Repeat last capture is locked while motion capture is recording.");
        }

        // The delay does not change availability, so zero is used for the check.
        var previousRegionRequest = _repeatableStillCaptureRequestService.CreatePreviousRegionRequest(state, 0);
        var repeatLastRequest = _repeatableStillCaptureRequestService.CreateRepeatLastRequest(state);
        return new ControlRepeatableCaptureUiState(
            previousRegionRequest is not null,
            previousRegionRequest is null
                ? "No previous region is available yet."
                : $"Capture the previous region again ({DescribeBounds(previousRegionRequest)}).",
            repeatLastRequest is not null,
            repeatLastRequest is null
                ? "No repeatable still capture is available yet."
                : $"Repeat the last still capture ({DescribeRequest(repeatLastRequest)}).");
    }

    /// <summary>
    /// A missing label falls back to the default motion profile's label.
    /// </summary>
    public ControlMotionRecordingWorkflowState CreateMotionStartedState(string? profileLabel)
    {
        var label = string.IsNullOrWhiteSpace(profileLabel)
            ? _motionCaptureProfileService.GetDefault().Label
            : profileLabel;
        return new ControlMotionRecordingWorkflowState(
            label,
            TimeSpan.Zero,
            0,
            $"Recording {label} motion capture...");
    }

    public ControlMotionRecordingWorkflowState CreateMotionProgressState(string profileLabel, TimeSpan elapsed, int frameCount)
    {
        return new ControlMotionRecordingWorkflowState(
            profileLabel,
            elapsed,
            frameCount,
            $"Recording: {_motionRecordingPresentationService.CreateSummary(profileLabel, elapsed, frameCount)}");
    }

    private static string CreateRequestingStatusText(string target, int delaySeconds)
    {
        return delaySeconds > 0
            ? string.Create(CultureInfo.InvariantCulture, $"Requesting {target} from {CaptureHostName} in {delaySeconds} s...")
            : $"Requesting {target} from {CaptureHostName}...";
    }

    private static string FormatModeName(CaptureMode mode)
    {
        return mode switch
        {
            CaptureMode.Region => "region",
            CaptureMode.Fullscreen => "fullscreen",
            CaptureMode.ActiveWindow => "window",
            _ => throw new ArgumentOutOfRangeException(nameof(mode), "Only region, fullscreen, and window still captures are requested from Control.")
        };
    }

    /// <summary>
    /// Names the mode, a fixed size when the request has one, and a delay above zero, e.g.
    /// "region 1280 x 720, 3 s delay".
    /// </summary>
    private static string DescribeRequest(RepeatableStillCaptureRequest request)
    {
        var description = request.FixedBounds is null
            ? FormatModeName(request.Mode)
            : $"{FormatModeName(request.Mode)} {DescribeBounds(request)}";
        return request.DelaySeconds > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{description}, {request.DelaySeconds} s delay")
            : description;
    }

    private static string DescribeBounds(RepeatableStillCaptureRequest request)
    {
        return request.FixedBounds is { } bounds
            ? string.Create(CultureInfo.InvariantCulture, $"{bounds.Width} x {bounds.Height}")
            : FormatModeName(request.Mode);
    }
}

/// <summary>
/// Motion-recording values the control window shows, with the status line to display.
/// </summary>
internal sealed record ControlMotionRecordingWorkflowState(
    string ProfileLabel,
    TimeSpan Elapsed,
    int FrameCount,
    string StatusText);

/// <summary>
/// Enabled state and tooltip of the previous-region and repeat-last buttons.
/// </summary>
internal sealed record ControlRepeatableCaptureUiState(
    bool CanCapturePreviousRegion,
    string? PreviousRegionToolTip,
    bool CanRepeatLastStillCapture,
    string? RepeatLastStillCaptureToolTip);
