using System.Windows;

namespace Dallario.Services;

/// <summary>
/// The window or child window under the cursor during region selection; bounds are in screen
/// pixels.
/// </summary>
public sealed record SmartTargetCandidate(
    nint Handle,
    Int32Rect Bounds,
    SmartTargetKind Kind,
    string? Title = null);
