/*
 * Works out where the control window should sit, in the same coordinates as the work-area
 * rectangles it is given. Margin-inset corner anchors per work area serve the initial placement
 * and the search for a spot clear of a capture region, while clamping pulls a partly off-screen
 * window back inside. Only the margin is held, so calls share no state.
 */
using System.Windows;

namespace Dallario;

internal sealed class ControlWindowPositioningService
{
    private readonly double _workAreaMargin;

    public ControlWindowPositioningService(double workAreaMargin = 16)
    {
        _workAreaMargin = workAreaMargin;
    }

    public Point ResolveInitialPosition(Int32Rect workAreaBounds, Size windowSize)
    {
        // Index 1 is the top-right anchor: a work area of 0,0,1920,1080, a 400 x 300 window and a
        // margin of 16 give (1504, 16).
        return GetCandidateAnchorPoints(workAreaBounds, windowSize).ElementAt(1);
    }

    /// <summary>
    /// Anchors come back as top-left, top-right, bottom-left, bottom-right; Math.Max pins a window
    /// larger than the work area at the left or top margin.
    /// </summary>
    public IReadOnlyList<Point> GetCandidateAnchorPoints(Int32Rect workAreaBounds, Size windowSize)
    {
        if (windowSize.Width < 0 || windowSize.Height < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(windowSize), "Window size must not be negative.");
        }

        var bounds = ToRect(workAreaBounds);
        return
        [
            new Point(bounds.Left + _workAreaMargin, bounds.Top + _workAreaMargin),
            new Point(
                Math.Max(bounds.Left + _workAreaMargin, bounds.Right - windowSize.Width - _workAreaMargin),
                bounds.Top + _workAreaMargin),
            new Point(
                bounds.Left + _workAreaMargin,
                Math.Max(bounds.Top + _workAreaMargin, bounds.Bottom - windowSize.Height - _workAreaMargin)),
            new Point(
                Math.Max(bounds.Left + _workAreaMargin, bounds.Right - windowSize.Width - _workAreaMargin),
                Math.Max(bounds.Top + _workAreaMargin, bounds.Bottom - windowSize.Height - _workAreaMargin))
        ];
    }

    public Point? TryResolveNonIntersectingPosition(
        Rect currentWindowRect,
        Int32Rect region,
        IReadOnlyList<Int32Rect> preferredWorkAreas,
        Size windowSize)
    {
        ArgumentNullException.ThrowIfNull(preferredWorkAreas);

        var regionRect = ToRect(region);
        if (!currentWindowRect.IntersectsWith(regionRect))
        {
            // With no overlap no move is needed, so null here means the window stays where it is.
            return null;
        }

        // Work areas are taken in the caller's order and corners in anchor order; the first
        // candidate clear of the region wins, and null means none was.
        foreach (var candidateAnchorPoint in preferredWorkAreas.SelectMany(workArea =>
                     GetCandidateAnchorPoints(workArea, windowSize)))
        {
            var candidateRect = new Rect(candidateAnchorPoint.X, candidateAnchorPoint.Y, windowSize.Width, windowSize.Height);
            if (!candidateRect.IntersectsWith(regionRect))
            {
                return candidateAnchorPoint;
            }
        }

        return null;
    }

    public Point? TryResolveVisiblePosition(
        Rect currentWindowRect,
        IReadOnlyList<Int32Rect> preferredWorkAreas)
    {
        ArgumentNullException.ThrowIfNull(preferredWorkAreas);

        if (currentWindowRect.Width <= 0 || currentWindowRect.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(currentWindowRect), "Window bounds must be positive.");
        }

        // Containment ignores the margin, so a window inside a work area but within the margin of
        // an edge is left alone.
        if (preferredWorkAreas.Any(workArea => ContainsRect(ToRect(workArea), currentWindowRect)))
        {
            return null;
        }

        foreach (var workArea in preferredWorkAreas)
        {
            // Example: a 400 x 300 window at (-50, 100) in work area 0,0,1920,1080 clamps to (16,
            // 100).
            var clampedLocation = ClampToWorkArea(currentWindowRect, ToRect(workArea));
            // An unchanged location is not returned; the next work area is tried instead.
            if (!AreEquivalent(clampedLocation, currentWindowRect.Location))
            {
                return clampedLocation;
            }
        }

        return null;
    }

    private static Rect ToRect(Int32Rect bounds)
    {
        return new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
    }

    private Point ClampToWorkArea(Rect currentWindowRect, Rect workArea)
    {
        // Max keeps the upper bound at or above the lower one, as Math.Clamp requires, even for a
        // window larger than the work area.
        var maxX = Math.Max(
            workArea.Left + _workAreaMargin,
            workArea.Right - currentWindowRect.Width - _workAreaMargin);
        var maxY = Math.Max(
            workArea.Top + _workAreaMargin,
            workArea.Bottom - currentWindowRect.Height - _workAreaMargin);
        var clampedX = Math.Clamp(currentWindowRect.Left, workArea.Left + _workAreaMargin, maxX);
        var clampedY = Math.Clamp(currentWindowRect.Top, workArea.Top + _workAreaMargin, maxY);

        return new Point(clampedX, clampedY);
    }

    private static bool ContainsRect(Rect container, Rect candidate)
    {
        return candidate.Left >= container.Left
               && candidate.Top >= container.Top
               && candidate.Right <= container.Right
               && candidate.Bottom <= container.Bottom;
    }

    private static bool AreEquivalent(Point first, Point second)
    {
        return Math.Abs(first.X - second.X) < 0.001
               && Math.Abs(first.Y - second.Y) < 0.001;
    }
}
