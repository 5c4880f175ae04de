/*
 * Builds the workflow requests that the capture workflow runs for each still capture: labels,
 * status text, countdown formatting, and the delegate that takes the snapshot. It also writes
 * capture results into the saved repeatable state. Each request wraps one of the injected snapshot
 * delegates. In all four request kinds, HideUi and RestoreUi are no-ops. Region requests save the
 * region as soon as the overlay confirms it. Completed captures pass through the tracker and are
 * saved only when the state changes, which gives the repeat commands something to replay.
 */
using System.Windows;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed class ResidentStillCaptureRequestFactoryService(
    CaptureDelayService captureDelayService,
    RepeatableStillCaptureStateService repeatableStillCaptureStateService,
    ResidentRepeatableCaptureStateTrackerService repeatableStillCaptureStateTrackerService,
    Action<string> reportStatus,
    Func<PixelSize?, RegionSelectionResult> showRegionOverlay,
    Func<nint> getExcludedWindowHandle,
    Func<Int32Rect, CaptureSnapshot> captureRegionSnapshot,
    Func<Int32Rect, CaptureSnapshot> captureDisplaySnapshot,
    Func<nint, CaptureSnapshot> captureActiveWindowSnapshot)
{
    private readonly CaptureDelayService _captureDelayService = captureDelayService ?? throw new ArgumentNullException(nameof(captureDelayService));
    private readonly RepeatableStillCaptureStateService _repeatableStillCaptureStateService = repeatableStillCaptureStateService ?? throw new ArgumentNullException(nameof(repeatableStillCaptureStateService));
    private readonly ResidentRepeatableCaptureStateTrackerService _repeatableStillCaptureStateTrackerService = repeatableStillCaptureStateTrackerService ?? throw new ArgumentNullException(nameof(repeatableStillCaptureStateTrackerService));
    private readonly Action<string> _reportStatus = reportStatus ?? throw new ArgumentNullException(nameof(reportStatus));
    private readonly Func<PixelSize?, RegionSelectionResult> _showRegionOverlay = showRegionOverlay ?? throw new ArgumentNullException(nameof(showRegionOverlay));
    private readonly Func<nint> _getExcludedWindowHandle = getExcludedWindowHandle ?? throw new ArgumentNullException(nameof(getExcludedWindowHandle));
    private readonly Func<Int32Rect, CaptureSnapshot> _captureRegionSnapshot = captureRegionSnapshot ?? throw new ArgumentNullException(nameof(captureRegionSnapshot));
    private readonly Func<Int32Rect, CaptureSnapshot> _captureDisplaySnapshot = captureDisplaySnapshot ?? throw new ArgumentNullException(nameof(captureDisplaySnapshot));
    private readonly Func<nint, CaptureSnapshot> _captureActiveWindowSnapshot = captureActiveWindowSnapshot ?? throw new ArgumentNullException(nameof(captureActiveWindowSnapshot));

    /// <summary>
    /// The opening message is chosen in order. A fixed size of 800 by 600 gives "Move and confirm
    /// the fixed 800 x 600 region..." whatever the delay. With no fixed size, a delay of 0 gives
    /// "Opening region capture...", and a delay of 3 gives the select-then-countdown text. A
    /// negative delay counts as no delay.
    /// </summary>
    public RegionCaptureWorkflowRequest CreateRegionCaptureWorkflowRequest(int delaySeconds, PixelSize? fixedRegionSize = null)
    {
        return new RegionCaptureWorkflowRequest
        {
            OperationLabel = "Region capture",
            DelaySeconds = delaySeconds,
            OpeningStatusMessage = fixedRegionSize is { } requestedFixedRegionSize
                ? $"Move and confirm the fixed {requestedFixedRegionSize.Width} x {requestedFixedRegionSize.Height} region. The countdown starts after you place it."
                : delaySeconds <= 0
                    ? "Opening region capture..."
                    : "Select the region to capture. The countdown starts after you confirm it.",
            FormatCountdownStatus = _captureDelayService.FormatCountdownStatus,
            ReportStatus = _reportStatus,
            HideUi = static () =>
            {
            },
            RestoreUi = static () =>
            {
            },
            AcquireSelectionAsync = () =>
            {
                // The overlay runs synchronously, and its result is wrapped with Task.FromResult.
                // A confirmed region is saved before any snapshot is taken, so the previous-region
                // command has it even if the capture that follows fails.
                var selectionResult = _showRegionOverlay(fixedRegionSize);
                if (selectionResult.Confirmed)
                {
                    RememberConfirmedRegion(selectionResult.Region);
                }

                return Task.FromResult(selectionResult);
            },
            CaptureSnapshot = region => _captureRegionSnapshot(region)
        };
    }

    /// <summary>
    /// Defaults to no delay and the standard label. Repeat callers pass their own label.
    /// </summary>
    public HiddenCaptureWorkflowRequest CreateActiveWindowCaptureWorkflowRequest(
        int delaySeconds = 0,
        string operationLabel = "Active-window capture")
    {
        return new HiddenCaptureWorkflowRequest
        {
            OperationLabel = operationLabel,
            DelaySeconds = delaySeconds,
            CaptureStatusMessage = "Preparing active-window capture...",
            FormatCountdownStatus = _captureDelayService.FormatCountdownStatus,
            ReportStatus = _reportStatus,
            HideUi = static () =>
            {
            },
            RestoreUi = static () =>
            {
            },
            HideDelayMs = 180,
            CaptureSnapshot = () => _captureActiveWindowSnapshot(_getExcludedWindowHandle())
        };
    }

    /// <summary>
    /// There is no selection step; the region passed in is captured in the closure and used as is.
    /// </summary>
    public HiddenCaptureWorkflowRequest CreateFixedRegionCaptureWorkflowRequest(
        string operationLabel,
        int delaySeconds,
        Int32Rect region)
    {
        return new HiddenCaptureWorkflowRequest
        {
            OperationLabel = operationLabel,
            DelaySeconds = delaySeconds,
            CaptureStatusMessage = "Capturing the saved region...",
            FormatCountdownStatus = _captureDelayService.FormatCountdownStatus,
            ReportStatus = _reportStatus,
            HideUi = static () =>
            {
            },
            RestoreUi = static () =>
            {
            },
            CaptureSnapshot = () => _captureRegionSnapshot(region)
        };
    }

    /// <summary>
    /// Same shape as the fixed-region request, but it calls the display snapshot delegate with the
    /// saved bounds.
    /// </summary>
    public HiddenCaptureWorkflowRequest CreateFixedDisplayCaptureWorkflowRequest(
        string operationLabel,
        int delaySeconds,
        Int32Rect bounds)
    {
        return new HiddenCaptureWorkflowRequest
        {
            OperationLabel = operationLabel,
            DelaySeconds = delaySeconds,
            CaptureStatusMessage = "Capturing the saved display region...",
            FormatCountdownStatus = _captureDelayService.FormatCountdownStatus,
            ReportStatus = _reportStatus,
            HideUi = static () =>
            {
            },
            RestoreUi = static () =>
            {
            },
            CaptureSnapshot = () => _captureDisplaySnapshot(bounds)
        };
    }

    /// <summary>
    /// Motion has a label here even though it is not a still mode. Any unknown value gets the
    /// generic "Capture".
    /// </summary>
    public string GetOperationLabel(CaptureMode mode)
    {
        return mode switch
        {
            CaptureMode.Region => "Region capture",
            CaptureMode.Fullscreen => "Fullscreen capture",
            CaptureMode.ActiveWindow => "Active-window capture",
            CaptureMode.Scrolling => "Scrolling capture",
            CaptureMode.Motion => "Motion capture",
            _ => "Capture"
        };
    }

    /// <summary>
    /// The state is loaded, then the tracker derives a new state containing the region, then that
    /// state is saved. The write happens on every call.
    /// </summary>
    public void RememberConfirmedRegion(Int32Rect region)
    {
        var currentState = _repeatableStillCaptureStateService.Load();
        _repeatableStillCaptureStateService.Save(
            _repeatableStillCaptureStateTrackerService.RememberConfirmedRegion(currentState, region));
    }

    public void RememberCompletedStillCapture(CaptureSnapshot snapshot, int delaySeconds)
    {
        var currentState = _repeatableStillCaptureStateService.Load();
        var updatedState = _repeatableStillCaptureStateTrackerService.RememberCompletedStillCapture(currentState, snapshot, delaySeconds);
        // The comparison uses Equals, so when the tracker returns a state equal to the current
        // one, the write is skipped.
        if (!Equals(currentState, updatedState))
        {
            _repeatableStillCaptureStateService.Save(updatedState);
        }
    }
}
