using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Dallario;

/// <summary>
/// Brings the active capture selector to the foreground without changing its selection or geometry.
/// </summary>
internal sealed class DisplaySelectionWindowForegroundService
{
    private const int SwShownormal = 1;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BringWindowToTop(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Activates and focuses a realized window.
    /// </summary>
    /// <param name="window">The window that owns the display selection flow.</param>
    public void BringToForeground(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        // A minimised window has to be restored before it can be activated.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
        window.Focus();

        var hwnd = new WindowInteropHelper(window).Handle;
        // Without a native handle only the WPF activation above can run.
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        // Windows may refuse the foreground request from a process that is not already in the
        // foreground, so several calls are made, followed by WPF activation again to move keyboard
        // focus.
        ShowWindow(hwnd, SwShownormal);
        BringWindowToTop(hwnd);
        SetForegroundWindow(hwnd);
        window.Activate();
        window.Focus();
    }
}
