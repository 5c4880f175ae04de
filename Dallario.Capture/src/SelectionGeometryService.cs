using System.Windows;

namespace Dallario.Services;

/// <summary>
/// Turns two screen points into a capture rectangle in whole pixels.
/// </summary>
public sealed class SelectionGeometryService
{
    /// <summary>
    /// The points may come in any order: the rectangle runs from the smaller to the larger
    /// coordinate on each axis. Both corners are rounded first, so a drag from (10.4, 5) to
    /// (2.6, 20) gives (3, 5, 7, 15).
    /// </summary>
    public Int32Rect CreateCaptureRegion(Point start, Point end)
    {
        var startX = (int)Math.Round(start.X);
        var startY = (int)Math.Round(start.Y);
        var endX = (int)Math.Round(end.X);
        var endY = (int)Math.Round(end.Y);
        return new Int32Rect(
            Math.Min(startX, endX),
            Math.Min(startY, endY),
            Math.Abs(endX - startX),
            Math.Abs(endY - startY));
    }
}
