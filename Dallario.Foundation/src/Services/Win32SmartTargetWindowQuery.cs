/*
 * Enumerates windows in two steps: first EnumWindows or EnumChildWindows collects the raw handles
 * through a short callback, and then each handle is read into a SmartTargetWindowInfo snapshot.
 * The snapshot holds the parent, screen bounds, visibility, minimized state, extended-style flags,
 * DWM cloaking, whether it is the shell window and the owning process id. The result keeps the
 * enumeration's order.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace Dallario.Services;

/// <summary>
/// Snapshot of one window; bounds are in screen pixels. A struct, so a default value has a zero
/// handle and reads as "no window".
/// </summary>
public readonly record struct SmartTargetWindowInfo(
    nint Handle,
    nint ParentHandle,
    Int32Rect Bounds,
    bool IsVisible,
    bool IsMinimized,
    bool IsTransparent,
    bool IsCloaked,
    bool IsShellWindow,
    bool IsToolWindow,
    uint ProcessId);

/// <summary>
/// Lists top-level windows (in z-order, topmost first, as EnumWindows returns them) and all
/// descendants of a window through user32 and dwmapi.
/// </summary>
internal sealed class Win32SmartTargetWindowQuery : ISmartTargetWindowQuery
{
    /// <summary>
    /// Index for GetWindowLong and GetWindowLongPtr that reads the extended window style; the two
    /// flags below are tested as bits of that value.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x00000020L;
    private const long WsExToolWindow = 0x00000080L;
    /// <summary>
    /// Attribute index for DwmGetWindowAttribute; the int it writes is nonzero when the window is
    /// cloaked.
    /// </summary>
    private const int DwmwaCloaked = 14;

    public IEnumerable<SmartTargetWindowInfo> EnumerateTopLevelWindows() =>
        Describe(callback => NativeMethods.EnumWindows(callback, IntPtr.Zero));

    /// <summary>
    /// A zero parent gives an empty result, so it never reaches EnumChildWindows.
    /// </summary>
    public IEnumerable<SmartTargetWindowInfo> EnumerateChildWindows(IntPtr parentWindowHandle) =>
        parentWindowHandle == IntPtr.Zero
            ? []
            : Describe(callback => NativeMethods.EnumChildWindows(parentWindowHandle, callback, IntPtr.Zero));

    /// <summary>
    /// The window list is taken in full before any window is read, so the callbacks stay short.
    /// </summary>
    private static IReadOnlyList<SmartTargetWindowInfo> Describe(Func<NativeMethods.EnumWindowsProc, bool> enumerate)
    {
        var handles = new List<IntPtr>();
        // Returning true keeps the enumeration going; the callback only records the handle.
        NativeMethods.EnumWindowsProc callback = (handle, _) =>
        {
            handles.Add(handle);
            return true;
        };
        enumerate(callback);
        // The native side holds only a function pointer, which does not keep the delegate alive,
        // so this keeps it reachable until enumeration has returned.
        GC.KeepAlive(callback);

        // Read once and compared against every handle to set IsShellWindow.
        var shellWindow = NativeMethods.GetShellWindow();
        var windows = new List<SmartTargetWindowInfo>(handles.Count);
        foreach (var handle in handles)
        {
            var extendedStyle = ReadExtendedStyle(handle);
            // The returned thread id is discarded; only the process id is kept.
            NativeMethods.GetWindowThreadProcessId(handle, out var processId);
            windows.Add(new SmartTargetWindowInfo(
                handle,
                NativeMethods.GetParent(handle),
                NativeScreenCaptureActiveWindowSource.ReadWindowBounds(handle),
                NativeMethods.IsWindowVisible(handle),
                NativeMethods.IsIconic(handle),
                (extendedStyle & WsExTransparent) != 0,
                IsCloaked(handle),
                handle == shellWindow,
                (extendedStyle & WsExToolWindow) != 0,
                processId));
        }

        return windows;
    }

    /// <summary>
    /// A 32-bit user32 exports only GetWindowLongW, so the pointer-sized call is used just in
    /// 64-bit processes; the int result widens to long, and the flag bits test the same either way.
    /// </summary>
    private static long ReadExtendedStyle(IntPtr handle) =>
        IntPtr.Size == 8
            ? NativeMethods.GetWindowLongPtr(handle, GwlExStyle).ToInt64()
            : NativeMethods.GetWindowLong(handle, GwlExStyle);

    /// <summary>
    /// Windows on another virtual desktop and suspended store apps are cloaked: present and
    /// "visible", yet not drawn.
    /// </summary>
    private static bool IsCloaked(IntPtr handle) =>
        NativeMethods.DwmGetWindowAttribute(handle, DwmwaCloaked, out int cloaked, sizeof(int)) == 0 &&
        cloaked != 0;

    /// <summary>
    /// P/Invoke declarations for user32 and dwmapi, used only by this class.
    /// </summary>
    private static class NativeMethods
    {
        /// <summary>
        /// BOOL is a 4-byte Win32 value, so it is marshaled explicitly to bool here and on the
        /// functions below.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetShellWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// The entry points name the wide variants directly, because the declared method names do
        /// not match the exports.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Returns an HRESULT; IsCloaked trusts the output only when it is zero, and any failure
        /// counts as not cloaked.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);
    }
}
