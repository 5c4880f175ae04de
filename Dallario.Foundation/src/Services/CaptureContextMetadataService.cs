/*
 * Builds capture context metadata for fullscreen, per-display, region and active-window captures:
 * a readable label, the virtual-screen bounds and, where they can be resolved, the display and the
 * window involved. Display lists, virtual bounds and window details come from injected delegates
 * and a window-source object, and are queried again on every call rather than cached. Displays are
 * matched to a rectangle by overlap area. A region is tied to a display only when exactly one
 * display overlaps it, while display and window captures take the best-ranked display from
 * ResolveDisplayForBounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Int32Rect = System.Windows.Int32Rect;
using Dallario.Models;

namespace Dallario.Services;

internal sealed class CaptureContextMetadataService
{
    private readonly Func<IReadOnlyList<CaptureDisplayOption>> _getDisplays;
    private readonly Func<Int32Rect> _getVirtualScreenBounds;
    private readonly IScreenCaptureActiveWindowSource _activeWindowSource;

    /// <summary>
    /// Wraps the services in lambdas. When a service argument is null, a new instance is created
    /// inside the lambda on each call.
    /// </summary>
    public CaptureContextMetadataService(
        DisplaySelectionService? displaySelectionService = null,
        DesktopBoundsService? desktopBoundsService = null,
        IScreenCaptureActiveWindowSource? activeWindowSource = null)
        : this(
            () => (displaySelectionService ?? new DisplaySelectionService()).GetDisplays(),
            () => (desktopBoundsService ?? new DesktopBoundsService()).GetVirtualScreenBounds(),
            activeWindowSource ?? new NativeScreenCaptureActiveWindowSource())
    {
    }

    /// <summary>
    /// Takes the delegates and window source directly; any null argument throws.
    /// </summary>
    internal CaptureContextMetadataService(
        Func<IReadOnlyList<CaptureDisplayOption>> getDisplays,
        Func<Int32Rect> getVirtualScreenBounds,
        IScreenCaptureActiveWindowSource activeWindowSource)
    {
        _getDisplays = getDisplays ?? throw new ArgumentNullException(nameof(getDisplays));
        _getVirtualScreenBounds = getVirtualScreenBounds ?? throw new ArgumentNullException(nameof(getVirtualScreenBounds));
        _activeWindowSource = activeWindowSource ?? throw new ArgumentNullException(nameof(activeWindowSource));
    }

    public CaptureContextMetadata CreateVirtualScreenContext()
    {
        var bounds = _getVirtualScreenBounds();
        return new CaptureContextMetadata(
            string.Create(CultureInfo.InvariantCulture, $"Fullscreen · Virtual screen · {bounds.Width} x {bounds.Height}"),
            bounds);
    }

    public CaptureContextMetadata CreateRegionContext(Int32Rect region)
    {
        var virtualBounds = _getVirtualScreenBounds();
        var displays = ResolveOverlappingDisplays(region);
        // Both zero and two or more overlapping displays leave context null, so a region that lies
        // off every display is also labelled as multi-display.
        var context = displays.Count == 1 ? CreateDisplayContext(displays[0]) : null;
        var label = context is null
            ? "Region · Multi-display region"
            : string.Create(CultureInfo.InvariantCulture, $"Region · {context.DisplayLabel} · {context.ResolutionLabel}");

        return new CaptureContextMetadata(label, virtualBounds, context);
    }

    public CaptureContextMetadata CreateDisplayContext(Int32Rect displayBounds)
    {
        var virtualBounds = _getVirtualScreenBounds();
        var display = ResolveDisplayForBounds(displayBounds);
        // This happens only when no displays are reported; the label then carries just the
        // rectangle size, and no display context is attached.
        if (display is null)
        {
            return new CaptureContextMetadata(
                string.Create(CultureInfo.InvariantCulture, $"Fullscreen · {displayBounds.Width} x {displayBounds.Height}"),
                virtualBounds);
        }

        var context = CreateDisplayContext(display);
        return new CaptureContextMetadata(
            string.Create(CultureInfo.InvariantCulture, $"Fullscreen · {context.DisplayLabel} · {context.ResolutionLabel}"),
            virtualBounds,
            context);
    }

    public CaptureContextMetadata CreateActiveWindowContext(nint windowHandle, Int32Rect bounds)
    {
        var virtualBounds = _getVirtualScreenBounds();
        var display = ResolveDisplayForBounds(bounds);
        var displayContext = display is null ? null : CreateDisplayContext(display);
        var windowContext = CreateWindowContext(windowHandle);
        var label = new List<string> { "Window" };

        if (!string.IsNullOrWhiteSpace(windowContext.ProcessName))
        {
            label.Add(windowContext.ProcessName);
        }

        // A title is always added, because CreateWindowContext substitutes "Untitled window" for a
        // blank one, while a blank process name is skipped. Example: Window, a process name, a
        // title and a display label join as "Window · name · title · label".
        label.Add(windowContext.Title);

        if (displayContext is not null)
        {
            label.Add(displayContext.DisplayLabel);
        }

        return new CaptureContextMetadata(string.Join(" · ", label), virtualBounds, displayContext, windowContext);
    }

    private CaptureDisplayContext CreateDisplayContext(CaptureDisplayOption display)
    {
        ArgumentNullException.ThrowIfNull(display);
        return new CaptureDisplayContext(
            display.Ordinal,
            display.DisplayLabel,
            display.DeviceName,
            display.Bounds,
            display.IsPrimary,
            display.ResolutionLabel,
            display.OrientationLabel);
    }

    private CaptureWindowContext CreateWindowContext(nint windowHandle)
    {
        var title = _activeWindowSource.GetWindowTitle(windowHandle);
        return new CaptureWindowContext(
            string.IsNullOrWhiteSpace(title) ? "Untitled window" : title.Trim(),
            _activeWindowSource.GetProcessName(windowHandle),
            _activeWindowSource.GetWindowClassName(windowHandle));
    }

    private IReadOnlyList<CaptureDisplayOption> ResolveOverlappingDisplays(Int32Rect bounds) =>
        _getDisplays()
            .Where(display => CalculateIntersectionArea(bounds, display.Bounds) > 0)
            .ToArray();

    /// <summary>
    /// Returns a display whenever at least one exists, even if none overlaps the bounds. Displays
    /// are ranked by largest overlap, then nearest center, then primary first, then lowest X, then
    /// lowest Y.
    /// </summary>
    private CaptureDisplayOption? ResolveDisplayForBounds(Int32Rect bounds)
    {
        var displays = _getDisplays();
        if (displays.Count == 0)
        {
            return null;
        }

        return displays
            .OrderByDescending(display => CalculateIntersectionArea(bounds, display.Bounds))
            .ThenBy(display => CalculateCenterDistanceSquared(bounds, display.Bounds))
            .ThenByDescending(display => display.IsPrimary)
            .ThenBy(display => display.Bounds.X)
            .ThenBy(display => display.Bounds.Y)
            .FirstOrDefault();
    }

    /// <summary>
    /// Clamps negative extents to zero so disjoint rectangles give 0, and multiplies as long so a
    /// large area does not overflow int. Example: (0,0,100,100) and (50,50,100,100) give left 50,
    /// right 100, top 50 and bottom 100, so the area is 50 × 50 = 2500.
    /// </summary>
    private static long CalculateIntersectionArea(Int32Rect first, Int32Rect second)
    {
        var left = Math.Max(first.X, second.X);
        var top = Math.Max(first.Y, second.Y);
        var right = Math.Min(first.X + first.Width, second.X + second.Width);
        var bottom = Math.Min(first.Y + first.Height, second.Y + second.Height);
        var width = Math.Max(0, right - left);
        var height = Math.Max(0, bottom - top);
        return (long)width * height;
    }

    /// <summary>
    /// Uses doubles so odd widths keep their half-pixel centers, then rounds the squared distance
    /// to a long for sorting. Example: centers (50,50) and (150,50) give 100² = 10000.
    /// </summary>
    private static long CalculateCenterDistanceSquared(Int32Rect first, Int32Rect second)
    {
        var firstCenterX = first.X + (first.Width / 2d);
        var firstCenterY = first.Y + (first.Height / 2d);
        var secondCenterX = second.X + (second.Width / 2d);
        var secondCenterY = second.Y + (second.Height / 2d);
        var deltaX = firstCenterX - secondCenterX;
        var deltaY = firstCenterY - secondCenterY;
        return (long)Math.Round((deltaX * deltaX) + (deltaY * deltaY));
    }
}
