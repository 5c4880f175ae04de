using System.Windows;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// A still capture that can run again without an overlay. Region and Fullscreen requests carry the
/// screen bounds to capture; ActiveWindow requests carry none.
/// </summary>
public sealed record RepeatableStillCaptureRequest(CaptureMode Mode, int DelaySeconds, Int32Rect? FixedBounds);

/// <summary>
/// Builds the previous-region and repeat-last requests from the saved state. The Capture host and
/// the Control window both use it, so they agree on when each is available.
/// </summary>
public sealed class RepeatableStillCaptureRequestService
{
    /// <summary>
    /// Null until a region has been confirmed once.
    /// </summary>
    public RepeatableStillCaptureRequest? CreatePreviousRegionRequest(RepeatableStillCaptureState state, int delaySeconds)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state.PreviousRegion is { } region
            ? new RepeatableStillCaptureRequest(CaptureMode.Region, delaySeconds, region)
            : null;
    }

    /// <summary>
    /// Null until a region, fullscreen or active-window still capture has completed.
    /// </summary>
    public RepeatableStillCaptureRequest? CreateRepeatLastRequest(RepeatableStillCaptureState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state.LastStillCapture;
    }
}
