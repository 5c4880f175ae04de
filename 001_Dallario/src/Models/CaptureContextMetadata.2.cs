namespace Dallario.Models;

public sealed record CaptureWindowContext(
    string? Title,
    string? ProcessName,
    string? ClassName);

/// <summary>
/// The app's current screen-access status with the text and primary action to show for it.
/// </summary>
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
    /// The overlay appears whenever startup is blocked.
    /// </summary>
    public bool ShowOverlay => BlocksStartup;
}
