using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Dallario;

/// <summary>
/// Reads and moves a window's bounds in physical screen pixels, the same space as the work areas
/// from DesktopBoundsService; both methods report failure instead of throwing, so the caller can
/// fall back to WPF sizes and Left/Top.
/// </summary>
internal sealed class WindowScreenPlacementService
{
    private const int DwmwaExtendedFrameBounds = 9;
    private const uint SwpNosize = 0x0001;
    private const uint SwpNozorder = 0x0004;
    private const uint SwpNoactivate = 0x0010;

    public Rect? TryGetWindowBounds(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        // The DWM frame bounds leave out the invisible resize borders; GetWindowRect is the
        // fallback when composition does not answer.
        if (DwmGetWindowAttribute(handle, DwmwaExtendedFrameBounds, out var frameBounds, Marshal.SizeOf<NativeRect>()) != 0
            && !GetWindowRect(handle, out frameBounds))
        {
            return null;
        }

        return new Rect(
            frameBounds.Left,
            frameBounds.Top,
            frameBounds.Right - frameBounds.Left,
            frameBounds.Bottom - frameBounds.Top);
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

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out NativeRect pvAttribute, int cbAttribute);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect lpRect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
}
