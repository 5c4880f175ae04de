using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Dallario.Models;
using Forms = System.Windows.Forms;

namespace Dallario.Services;

internal interface IHotkeyRegistrationPlatform
{
    /// <summary>
    /// Wraps Win32 hotkey registration; hotkeyId must be unique per window handle, and the result
    /// reports failure instead of throwing.
    /// </summary>
    HotkeyRegistrationResult RegisterHotKey(IntPtr windowHandle, int hotkeyId, uint modifiers, uint virtualKey);
    void UnregisterHotKey(IntPtr windowHandle, int hotkeyId);
}

/// <summary>
/// Window message source that receives hotkey messages; hooks must be removed with the same
/// delegate instance that was added.
/// </summary>
internal interface IHotkeyWindowMessageSource
{
    IntPtr Handle { get; }
    void AddHook(HwndSourceHook hook);
    void RemoveHook(HwndSourceHook hook);
}

/// <summary>
/// Print Screen handling; SuppressLowLevelHook lets callers pause the low-level hook without
/// unregistering it.
/// </summary>
internal interface IPrintScreenHotkeyHook
{
    bool SuppressLowLevelHook { get; set; }
    HotkeyRegistrationResult Register(ModifierKeys modifiers, Action onPressed);
    void Unregister();
}

/// <summary>
/// user32 RegisterHotKey/UnregisterHotKey. The modifier flags are the MOD_* values, which match
/// the ModifierKeys values (Alt 1, Control 2, Shift 4, Windows 8).
/// </summary>
internal sealed class Win32HotkeyRegistrationPlatform : IHotkeyRegistrationPlatform
{
    public HotkeyRegistrationResult RegisterHotKey(IntPtr windowHandle, int hotkeyId, uint modifiers, uint virtualKey)
    {
        return NativeHotkeyMethods.RegisterHotKey(windowHandle, hotkeyId, modifiers, virtualKey)
            ? new HotkeyRegistrationResult(true, 0)
            : new HotkeyRegistrationResult(false, Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Unregistering an id that is not registered fails quietly.
    /// </summary>
    public void UnregisterHotKey(IntPtr windowHandle, int hotkeyId)
    {
        NativeHotkeyMethods.UnregisterHotKey(windowHandle, hotkeyId);
    }
}

/// <summary>
/// The window's HwndSource, through which WM_HOTKEY arrives. The window handle is created here if
/// the window has not been shown yet.
/// </summary>
internal sealed class HwndSourceHotkeyWindowMessageSource : IHotkeyWindowMessageSource
{
    private readonly HwndSource _source;

    public HwndSourceHotkeyWindowMessageSource(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var handle = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(handle)
            ?? throw new InvalidOperationException("The window has no HwndSource.");
    }

    public IntPtr Handle => _source.Handle;

    public void AddHook(HwndSourceHook hook) => _source.AddHook(hook);

    public void RemoveHook(HwndSourceHook hook) => _source.RemoveHook(hook);
}

/// <summary>
/// A low-level keyboard hook (WH_KEYBOARD_LL) for Print Screen, which RegisterHotKey cannot claim
/// from the system without modifiers. The matching key press is swallowed and onPressed runs
/// later on the registering thread's dispatcher, so the hook returns at once. Must be registered
/// from a thread with a message loop.
/// </summary>
internal sealed class LowLevelPrintScreenHotkeyHook : IPrintScreenHotkeyHook
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;

    private NativeHotkeyMethods.LowLevelKeyboardProc? _callback;
    private IntPtr _hookHandle;
    private ModifierKeys _modifiers;
    private Action? _onPressed;
    private System.Windows.Threading.Dispatcher? _dispatcher;
    private bool _isKeyDown;

    public bool SuppressLowLevelHook { get; set; }

    public HotkeyRegistrationResult Register(ModifierKeys modifiers, Action onPressed)
    {
        ArgumentNullException.ThrowIfNull(onPressed);
        Unregister();

        _modifiers = modifiers;
        _onPressed = onPressed;
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // The delegate is kept in a field so the collector cannot free it while the hook is live.
        _callback = HookCallback;
        _hookHandle = NativeHotkeyMethods.SetWindowsHookEx(
            WhKeyboardLl,
            _callback,
            NativeHotkeyMethods.GetModuleHandle(null),
            0);
        if (_hookHandle == IntPtr.Zero)
        {
            var errorCode = Marshal.GetLastWin32Error();
            _callback = null;
            _onPressed = null;
            return new HotkeyRegistrationResult(false, errorCode);
        }

        return new HotkeyRegistrationResult(true, 0);
    }

    public void Unregister()
    {
        if (_hookHandle != IntPtr.Zero)
        {
            NativeHotkeyMethods.UnhookWindowsHookEx(_hookHandle);
            _hookHandle = IntPtr.Zero;
        }

        _callback = null;
        _onPressed = null;
        _isKeyDown = false;
    }

    /// <summary>
    /// Only Print Screen with exactly the registered modifiers held is handled; it fires once per
    /// press (key repeat is ignored) and both its down and up messages are swallowed.
    /// </summary>
    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && !SuppressLowLevelHook && _onPressed is { } onPressed)
        {
            var virtualKey = Marshal.ReadInt32(lParam);
            var message = wParam.ToInt32();
            if (virtualKey == (int)Forms.Keys.PrintScreen && ReadHeldModifiers() == _modifiers)
            {
                if (message is WmKeyDown or WmSysKeyDown)
                {
                    if (!_isKeyDown)
                    {
                        _isKeyDown = true;
                        _dispatcher?.BeginInvoke(onPressed);
                    }

                    return (IntPtr)1;
                }

                if (message is WmKeyUp or WmSysKeyUp)
                {
                    _isKeyDown = false;
                    return (IntPtr)1;
                }
            }
        }

        return NativeHotkeyMethods.CallNextHookEx(_hookHandle, nCode, wParam, lParam);
    }

    private static ModifierKeys ReadHeldModifiers()
    {
        var modifiers = ModifierKeys.None;
        if (IsHeld(Forms.Keys.ControlKey))
        {
            modifiers |= ModifierKeys.Control;
        }

        if (IsHeld(Forms.Keys.Menu))
        {
            modifiers |= ModifierKeys.Alt;
        }

        if (IsHeld(Forms.Keys.ShiftKey))
        {
            modifiers |= ModifierKeys.Shift;
        }

        if (IsHeld(Forms.Keys.LWin) || IsHeld(Forms.Keys.RWin))
        {
            modifiers |= ModifierKeys.Windows;
        }

        return modifiers;
    }

    // The high bit of GetAsyncKeyState is set while the key is down.
    private static bool IsHeld(Forms.Keys key) => (NativeHotkeyMethods.GetAsyncKeyState((int)key) & 0x8000) != 0;
}

internal static class NativeHotkeyMethods
{
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowsHookExW")]
    public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hmod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")]
    public static extern IntPtr GetModuleHandle(string? lpModuleName);
}
