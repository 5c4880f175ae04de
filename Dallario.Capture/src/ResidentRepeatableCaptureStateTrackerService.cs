using System.Windows;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Works out the next repeatable-capture state from a confirmed region or a finished still capture.
/// It only computes states; loading and saving stay with the caller.
/// </summary>
internal sealed class ResidentRepeatableCaptureStateTrackerService
{
    public RepeatableStillCaptureState RememberConfirmedRegion(RepeatableStillCaptureState state, Int32Rect region)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state with { PreviousRegion = region };
    }

    /// <summary>
    /// Region and fullscreen captures are repeated on the same bounds; an active-window capture is
    /// repeated on whatever window is active then, so it keeps no bounds. Scrolling, motion and
    /// imported stills are not repeatable and leave the state as it is.
    /// </summary>
    public RepeatableStillCaptureState RememberCompletedStillCapture(RepeatableStillCaptureState state, CaptureSnapshot snapshot, int delaySeconds)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(snapshot);

        return snapshot.Mode switch
        {
            CaptureMode.Region => state with
            {
                PreviousRegion = snapshot.Bounds,
                LastStillCapture = new RepeatableStillCaptureRequest(CaptureMode.Region, delaySeconds, snapshot.Bounds)
            },
            CaptureMode.Fullscreen => state with
            {
                LastStillCapture = new RepeatableStillCaptureRequest(CaptureMode.Fullscreen, delaySeconds, snapshot.Bounds)
            },
            CaptureMode.ActiveWindow => state with
            {
                LastStillCapture = new RepeatableStillCaptureRequest(CaptureMode.ActiveWindow, delaySeconds, null)
            },
            _ => state
        };
    }
}
