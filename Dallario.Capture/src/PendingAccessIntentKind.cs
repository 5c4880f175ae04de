namespace Dallario;

/// <summary>
/// Capture request kinds that can be replayed once access allows; None means nothing is pending.
/// </summary>
internal enum PendingAccessIntentKind
{
    None,
    RegionCapture,
    ActiveWindowCapture,
    FullscreenCapture,
    PreviousRegionCapture,
    RepeatLastStillCapture,
    MotionCapture
}
