/*
 * Finds the screen rectangles that desktop windows can be placed into. Screen geometry comes from
 * two delegates. The public constructor wires them to GetSystemMetrics for the virtual screen and
 * to Screen.AllScreens for each monitor's working area, while the internal constructor accepts any
 * pair of sources. GetPrimaryWorkArea and GetPreferredWorkAreas drop work areas with no size, rank
 * the rest, and fall back to the virtual screen when none remain. Each call reads the delegates
 * again, so the results follow monitor changes between calls.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;

namespace Dallario.Services;

public sealed class DesktopBoundsService
{
    private readonly Func<Int32Rect> _getVirtualScreenBounds;
    private readonly Func<IReadOnlyList<DesktopWorkAreaSource>> _getWorkAreas;

    public DesktopBoundsService()
        : this(GetVirtualScreenBoundsCore, GetWorkAreasCore)
    {
    }

    internal DesktopBoundsService(
        Func<Int32Rect> getVirtualScreenBounds,
        Func<IReadOnlyList<DesktopWorkAreaSource>> getWorkAreas)
    {
        _getVirtualScreenBounds = getVirtualScreenBounds ?? throw new ArgumentNullException(nameof(getVirtualScreenBounds));
        _getWorkAreas = getWorkAreas ?? throw new ArgumentNullException(nameof(getWorkAreas));
    }

    public Int32Rect GetVirtualScreenBounds()
    {
        Int32Rect bounds = _getVirtualScreenBounds();
        // Throws rather than returning an empty rectangle, because this value is the last fallback
        // for the work-area methods.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            throw new InvalidOperationException("The virtual screen bounds are invalid.");
        }

        return bounds;
    }

    public Int32Rect GetPrimaryWorkArea()
    {
        // Sorting true above false puts the primary monitor first, and then the leftmost and
        // topmost, so the choice is stable when no monitor is flagged primary.
        DesktopWorkAreaSource? selectedSource = _getWorkAreas()
            .Where(static source => source.Bounds.Width > 0 && source.Bounds.Height > 0)
            .OrderByDescending(static source => source.IsPrimary)
            .ThenBy(static source => source.Bounds.X)
            .ThenBy(static source => source.Bounds.Y)
            .FirstOrDefault();

        // With no usable work area this returns the virtual screen, which may throw.
        return selectedSource?.Bounds ?? GetVirtualScreenBounds();
    }

    public IReadOnlyList<Int32Rect> GetPreferredWorkAreas(Int32Rect region)
    {
        DesktopWorkAreaSource[] workAreaSources = _getWorkAreas()
            .Where(static source => source.Bounds.Width > 0 && source.Bounds.Height > 0)
            .ToArray();

        if (workAreaSources.Length == 0)
        {
            return [GetVirtualScreenBounds()];
        }

        // A region with no area cannot be measured against monitors, so the order is primary first
        // and then by position.
        if (region.Width <= 0 || region.Height <= 0)
        {
            return workAreaSources
                .OrderByDescending(static source => source.IsPrimary)
                .ThenBy(static source => source.Bounds.X)
                .ThenBy(static source => source.Bounds.Y)
                .Select(static source => source.Bounds)
                .ToArray();
        }

        // With region (0,0,800,600), monitor A at (0,0,1920,1080) overlaps by 480000 and monitor B
        // at (1920,0,1920,1080) overlaps by 0, so A comes first. When every overlap ties, for
        // example for a region entirely off-screen, the monitor whose centre is nearest comes
        // first.
        return workAreaSources
            .OrderByDescending(source => CalculateIntersectionArea(region, source.Bounds))
            .ThenBy(source => CalculateCenterDistanceSquared(region, source.Bounds))
            .ThenByDescending(static source => source.IsPrimary)
            .ThenBy(static source => source.Bounds.X)
            .ThenBy(static source => source.Bounds.Y)
            .Select(static source => source.Bounds)
            .ToArray();
    }

    private static long CalculateIntersectionArea(Int32Rect first, Int32Rect second)
    {
        int left = Math.Max(first.X, second.X);
        int top = Math.Max(first.Y, second.Y);
        int right = Math.Min(first.X + first.Width, second.X + second.Width);
        int bottom = Math.Min(first.Y + first.Height, second.Y + second.Height);

        // Clamping to zero makes disjoint rectangles give 0 instead of a negative width or height.
        int width = Math.Max(0, right - left);
        int height = Math.Max(0, bottom - top);

        // Widening to long before multiplying avoids int overflow, since 50000 × 50000 already
        // exceeds int.MaxValue.
        return (long)width * height;
    }

    private static long CalculateCenterDistanceSquared(Int32Rect first, Int32Rect second)
    {
        // Dividing by 2d keeps half-pixel centres, so odd sizes are not truncated.
        double firstCenterX = first.X + (first.Width / 2d);
        double firstCenterY = first.Y + (first.Height / 2d);
        double secondCenterX = second.X + (second.Width / 2d);
        double secondCenterY = second.Y + (second.Height / 2d);

        double dx = firstCenterX - secondCenterX;
        double dy = firstCenterY - secondCenterY;

        // The result is rounded to whole units, so distances that differ by less than a unit can
        // tie and fall through to the primary-monitor ordering.
        return (long)Math.Round((dx * dx) + (dy * dy));
    }

    private static Int32Rect GetVirtualScreenBoundsCore()
    {
        // The origin can be negative when a monitor sits to the left of or above the primary one.
        int x = NativeMethods.GetSystemMetrics(NativeMethods.SmXvirtualscreen);
        int y = NativeMethods.GetSystemMetrics(NativeMethods.SmYvirtualscreen);
        int width = NativeMethods.GetSystemMetrics(NativeMethods.SmCxvirtualscreen);
        int height = NativeMethods.GetSystemMetrics(NativeMethods.SmCyvirtualscreen);

        return new Int32Rect(x, y, width, height);
    }

    private static IReadOnlyList<DesktopWorkAreaSource> GetWorkAreasCore()
    {
        // WorkingArea excludes the taskbar and docked toolbars, so these rectangles are smaller
        // than the full monitor bounds.
        return Screen.AllScreens
            .Select(screen => new DesktopWorkAreaSource(
                new Int32Rect(screen.WorkingArea.X, screen.WorkingArea.Y, screen.WorkingArea.Width, screen.WorkingArea.Height),
                screen.Primary))
            .ToArray();
    }

    private static class NativeMethods
    {
        public const int SmXvirtualscreen = 76;
        public const int SmYvirtualscreen = 77;
        public const int SmCxvirtualscreen = 78;
        public const int SmCyvirtualscreen = 79;

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int nIndex);
    }
}

internal sealed record DesktopWorkAreaSource(Int32Rect Bounds, bool IsPrimary);
