using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Reads and moves a window's bounds in physical screen pixels, the same space as the work areas
/// from DesktopBoundsService; both methods report failure instead of throwing, so the caller can
/// fall back to WPF sizes and Left/Top.
/// </summary>
internal sealed class WindowScreenPlacementService
{
    private const uint SwpNosize = 0x0001;
    private const uint SwpNozorder = 0x0004;
    private const uint SwpNoactivate = 0x0010;

    public Rect? TryGetWindowBounds(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        // The Foundation's window-bounds read: the DWM frame without the invisible resize borders,
        // GetWindowRect when composition does not answer, and an empty rectangle on failure.
        var bounds = NativeScreenCaptureActiveWindowSource.ReadWindowBounds(new WindowInteropHelper(window).Handle);
        return bounds.Width > 0 && bounds.Height > 0
            ? new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height)
            : null;
    }

    public bool TryMoveWindowTopLeft(Window window, Point topLeft)
    {
        ArgumentNullException.ThrowIfNull(window);

        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
        {
            return false;
        }

        // Size, z-order and activation are left as they are; only the position changes.
        return SetWindowPos(
            handle,
            IntPtr.Zero,
            (int)Math.Round(topLeft.X),
            (int)Math.Round(topLeft.Y),
            0,
            0,
            SwpNosize | SwpNozorder | SwpNoactivate);
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
}
