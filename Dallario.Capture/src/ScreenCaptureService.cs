using System.Windows;
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Takes the still snapshots of the capture host: a region, a whole display, or the active window.
/// Each snapshot is labelled with its capture context and enriched with the window-tree and
/// frame-outline structure of what it shows.
/// </summary>
internal sealed class ScreenCaptureService
{
    private readonly IScreenCaptureBitmapProvider _bitmapProvider;
    private readonly IScreenCaptureActiveWindowSource _activeWindowSource;
    private readonly CaptureContextMetadataService _contextMetadataService;
    private readonly ICaptureStructureMetadataEnricher _structureMetadataEnricher;

    public ScreenCaptureService(IScreenCaptureBitmapProvider? bitmapProvider = null)
    {
        _bitmapProvider = bitmapProvider ?? new GdiScreenCaptureBitmapProvider();
        _activeWindowSource = new NativeScreenCaptureActiveWindowSource();
        _contextMetadataService = new CaptureContextMetadataService(activeWindowSource: _activeWindowSource);
        // The window-tree enricher runs first: the frame-outline enricher reads the window scopes
        // it adds.
        _structureMetadataEnricher = new CaptureStructureMetadataEnrichmentPipeline(
        [
            new HwndCaptureStructureMetadataService(null, _activeWindowSource),
            new FrameOutlinePrototypeCaptureStructureMetadataService()
        ]);
    }

    public CaptureSnapshot CaptureRegionSnapshot(Int32Rect region)
    {
        EnsureCapturable(region);
        return CreateSnapshot(region, CaptureMode.Region, _contextMetadataService.CreateRegionContext(region), null);
    }

    public CaptureSnapshot CaptureDisplaySnapshot(Int32Rect displayBounds)
    {
        EnsureCapturable(displayBounds);
        return CreateSnapshot(displayBounds, CaptureMode.Fullscreen, _contextMetadataService.CreateDisplayContext(displayBounds), null);
    }

    /// <summary>
    /// The capture host's own windows are never the one captured. Opening the tray menu makes a
    /// window of this process the foreground window; the window the user was working in is then the
    /// topmost shown application window of another process. When the shell's desktop window or
    /// nothing is in the foreground, or the window is minimized, there is no active window to
    /// capture.
    /// </summary>
    public CaptureSnapshot CaptureActiveWindowSnapshot(nint excludedWindowHandle)
    {
        var windowHandle = ResolveActiveWindow(_activeWindowSource, excludedWindowHandle);
        var bounds = _activeWindowSource.GetWindowBounds(windowHandle);
        EnsureCapturable(bounds);
        return CreateSnapshot(
            bounds,
            CaptureMode.ActiveWindow,
            _contextMetadataService.CreateActiveWindowContext(windowHandle, bounds),
            windowHandle);
    }

    internal static nint ResolveActiveWindow(IScreenCaptureActiveWindowSource activeWindowSource, nint excludedWindowHandle)
    {
        var windowHandle = activeWindowSource.GetForegroundWindow();
        var topLevelWindows = new Win32SmartTargetWindowQuery().EnumerateTopLevelWindows().ToList();
        if (topLevelWindows.Any(window => window.Handle == windowHandle && window.ProcessId == Environment.ProcessId))
        {
            windowHandle = topLevelWindows.FirstOrDefault(window =>
                window.ProcessId != Environment.ProcessId
                && window.IsVisible
                && !window.IsMinimized
                && !window.IsCloaked
                && !window.IsToolWindow
                && !window.IsShellWindow).Handle;
        }

        if (windowHandle == IntPtr.Zero
            || windowHandle == excludedWindowHandle
            || windowHandle == activeWindowSource.GetShellWindow()
            || activeWindowSource.IsMinimized(windowHandle))
        {
            throw new InvalidOperationException("No active window is available to capture.");
        }

        return windowHandle;
    }

    private CaptureSnapshot CreateSnapshot(Int32Rect bounds, CaptureMode mode, CaptureContextMetadata context, nint? activeWindowHandle)
    {
        var capturedAt = DateTimeOffset.Now;
        BitmapSource image = _bitmapProvider.CaptureBitmap(bounds);
        var enriched = _structureMetadataEnricher.Enrich(context, image, bounds, mode, capturedAt, activeWindowHandle);
        return new CaptureSnapshot(image, mode, bounds, capturedAt, enriched);
    }

    private static void EnsureCapturable(Int32Rect bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            throw new InvalidOperationException("The capture area is empty.");
        }
    }
}
