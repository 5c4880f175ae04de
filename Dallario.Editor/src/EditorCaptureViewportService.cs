/*
 * Computes viewport scale and scroll offsets. Scales derived from input pass through
 * NormalizeScale, which keeps them within 0.1 to 8.0 and maps NaN or infinity to 1.0.
 */
using System.Windows;

namespace Dallario;

internal sealed class EditorCaptureViewportService
{
    internal const double MinimumScale = 0.1;
    internal const double MaximumScale = 8.0;
    private const double ZoomStep = 1.25;

    /// <summary>
    /// The smaller ratio makes all content fit: an 800x600 viewport with 1600x900 content gives
    /// 0.5. Non-positive sizes give 1.0.
    /// </summary>
    public double ComputeFitScale(Size viewportSize, Size contentSize)
    {
        if (viewportSize.Width <= 0 || viewportSize.Height <= 0 || contentSize.Width <= 0 || contentSize.Height <= 0)
        {
            return 1.0;
        }

        var widthRatio = viewportSize.Width / contentSize.Width;
        var heightRatio = viewportSize.Height / contentSize.Height;
        return NormalizeScale(Math.Min(widthRatio, heightRatio));
    }

    public double UseActualSize()
    {
        return 1.0;
    }

    /// <summary>
    /// Each step multiplies or divides by 1.25, e.g. 1.0, 1.25, 1.5625, up to at most 8.0.
    /// </summary>
    public double ZoomIn(double currentScale)
    {
        return NormalizeScale(currentScale * ZoomStep);
    }

    public double ZoomOut(double currentScale)
    {
        return NormalizeScale(currentScale / ZoomStep);
    }

    public double NormalizeScale(double scale)
    {
        if (double.IsNaN(scale) || double.IsInfinity(scale))
        {
            return 1.0;
        }

        return Math.Clamp(scale, MinimumScale, MaximumScale);
    }

    /// <summary>
    /// Keeps the content point under the pointer fixed while zooming. Offset 100, pointer 50, scale
    /// 1 to 2: content 150 becomes 300, so the new offset is 250, floored at 0.
    /// </summary>
    public double ComputePointerAnchoredOffset(
        double currentOffset,
        double pointerCoordinate,
        double currentScale,
        double nextScale)
    {
        var normalizedCurrentScale = NormalizeScale(currentScale);
        var normalizedNextScale = NormalizeScale(nextScale);
        var normalizedPointer = Math.Max(pointerCoordinate, 0d);
        var contentCoordinate = (Math.Max(currentOffset, 0d) + normalizedPointer) / normalizedCurrentScale;
        return Math.Max(0d, contentCoordinate * normalizedNextScale - normalizedPointer);
    }

    public double ClampOffset(double offset, double scrollableLength)
    {
        return Math.Clamp(offset, 0d, Math.Max(scrollableLength, 0d));
    }

    /// <summary>
    /// For example, 10 at scale 2 gives 5, so the drawn length stays 10 on screen.
    /// </summary>
    public double ComputeScaleInvariantLength(double baseLength, double scale)
    {
        if (baseLength <= 0)
        {
            return 0d;
        }

        return baseLength / NormalizeScale(scale);
    }
}
