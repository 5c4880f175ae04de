/*
 * Reports on the window the user is working in: the foreground window, the desktop shell window,
 * and a window's class name, title, owning process name, minimized state and on-screen bounds.
 * Each method takes a window handle and calls user32 or dwmapi through the private NativeMethods
 * declarations. A zero handle or a failed lookup returns an empty string, false or Int32Rect.Empty
 * rather than an error. ReadWindowBounds is static, so it can be called without an instance, and
 * it prefers the DWM frame over the plain window rectangle.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace Dallario.Services;

/// <summary>
/// Reads the foreground window and its details through user32 and dwmapi. Every lookup that fails
/// gives an empty string or Int32Rect.Empty instead of throwing.
/// </summary>
internal sealed class NativeScreenCaptureActiveWindowSource : IScreenCaptureActiveWindowSource
{
    /// <summary>
    /// Attribute index that asks DwmGetWindowAttribute for the visible frame rectangle.
    /// </summary>
    private const int DwmwaExtendedFrameBounds = 9;

    public IntPtr GetForegroundWindow() => NativeMethods.GetForegroundWindow();

    public IntPtr GetShellWindow() => NativeMethods.GetShellWindow();

    public string GetWindowClassName(IntPtr windowHandle)
    {
        if (windowHandle == IntPtr.Zero)
        {
            return string.Empty;
        }

        // Window class names are at most 256 characters long.
        var buffer = new StringBuilder(256);
        // GetClassName returns the number of characters copied, or zero on failure, so only that
        // many are read from the buffer.
        var length = NativeMethods.GetClassName(windowHandle, buffer, buffer.Capacity);
        return length > 0 ? buffer.ToString(0, length) : string.Empty;
    }

    public string GetWindowTitle(IntPtr windowHandle)
    {
        if (windowHandle == IntPtr.Zero)
        {
            return string.Empty;
        }

        // Untitled windows and failed calls both give zero here, and both return an empty title.
        var length = NativeMethods.GetWindowTextLength(windowHandle);
        if (length <= 0)
        {
            return string.Empty;
        }

        // One more character for the terminating null that GetWindowText writes.
        var buffer = new StringBuilder(length + 1);
        // The copied count, not the earlier length, bounds the result, because the title can
        // change between the two calls.
        var copied = NativeMethods.GetWindowText(windowHandle, buffer, buffer.Capacity);
        return copied > 0 ? buffer.ToString(0, copied) : string.Empty;
    }

    public string GetProcessName(IntPtr windowHandle)
    {
        if (windowHandle == IntPtr.Zero)
        {
            return string.Empty;
        }

        // An invalid or destroyed handle leaves the process id at zero.
        NativeMethods.GetWindowThreadProcessId(windowHandle, out var processId);
        if (processId == 0)
        {
            return string.Empty;
        }

        // The process may have exited or belong to a session this user cannot open.
        try
        {
            // Disposing the Process releases the handle it opened; only the name is kept.
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// A zero handle counts as not minimized, without a native call.
    /// </summary>
    public bool IsMinimized(IntPtr windowHandle) =>
        windowHandle != IntPtr.Zero && NativeMethods.IsIconic(windowHandle);

    public Int32Rect GetWindowBounds(IntPtr windowHandle) => ReadWindowBounds(windowHandle);

    /// <summary>
    /// The DWM extended frame leaves out the invisible resize border that GetWindowRect includes;
    /// GetWindowRect is the fallback for windows DWM does not frame, such as child windows.
    /// </summary>
    internal static Int32Rect ReadWindowBounds(IntPtr windowHandle)
    {
        if (windowHandle == IntPtr.Zero)
        {
            return Int32Rect.Empty;
        }

        // A return of zero means success. A frame with no width or height is also rejected, which
        // falls back to GetWindowRect. A frame of Left 100, Top 50, Right 900, Bottom 650 becomes
        // Int32Rect(100, 50, 800, 600).
        if (NativeMethods.DwmGetWindowAttribute(windowHandle, DwmwaExtendedFrameBounds, out NativeMethods.Rect frame, Marshal.SizeOf<NativeMethods.Rect>()) == 0 &&
            frame.Right > frame.Left &&
            frame.Bottom > frame.Top)
        {
            return frame.ToInt32Rect();
        }

        return NativeMethods.GetWindowRect(windowHandle, out var windowRect)
            ? windowRect.ToInt32Rect()
            : Int32Rect.Empty;
    }

    private static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            /// <summary>
            /// Converts edges to a position and a size. The size is clamped at zero, so Right 90
            /// with Left 100 gives a width of 0, not -10.
            /// </summary>
            public readonly Int32Rect ToInt32Rect() =>
                new(Left, Top, Math.Max(0, Right - Left), Math.Max(0, Bottom - Top));
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextLengthW")]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextW")]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// The returned thread id is unused; only the out process id is read.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, out Rect lpRect);

        /// <summary>
        /// Returns an HRESULT, read as an int, where zero means success.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out Rect pvAttribute, int cbAttribute);
    }
}
