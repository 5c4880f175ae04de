/*
 * Immutable description of a desktop access state, holding its text and its primary action, plus a
 * derived flag for showing an overlay.
 */
namespace Dallario.Models;

public sealed record DesktopAccessStateSnapshot(
    DesktopAccessStateKind Kind,
    string Title,
    string Message,
    bool BlocksStartup,
    DesktopAccessPrimaryActionKind PrimaryActionKind,
    string? PrimaryActionLabel,
    string? PrimaryActionToolTip,
    bool IsPrimaryActionEnabled)
{
    /// <summary>
    /// The overlay shows for any state that blocks startup, and also for the three screen-recording
    /// failure kinds even when they do not block startup.
    /// </summary>
    public bool ShowOverlay =>
        BlocksStartup ||
        Kind is DesktopAccessStateKind.ScreenRecordingUnavailable
            or DesktopAccessStateKind.ScreenRecordingBlocked
            or DesktopAccessStateKind.ScreenRecordingDenied;
}
