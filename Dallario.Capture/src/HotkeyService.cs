using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// The capture host's one global hotkey. A key combination is registered with the system for the
/// attached window, whose WM_HOTKEY messages raise <see cref="Pressed"/>; Print Screen on its own
/// cannot be claimed that way and goes through a low-level keyboard hook instead.
/// </summary>
internal sealed class HotkeyService : IDisposable
{
    private const int HotkeyId = 0x4443;
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// MOD_NOREPEAT: holding the keys down raises the hotkey once.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;

    private readonly IHotkeyRegistrationPlatform _registrationPlatform = new Win32HotkeyRegistrationPlatform();
    private readonly IPrintScreenHotkeyHook _printScreenHook = new LowLevelPrintScreenHotkeyHook();
    private readonly HwndSourceHook _hook;
    private IHotkeyWindowMessageSource? _messageSource;
    private bool _isSystemHotkeyRegistered;

    public HotkeyService()
    {
        // One delegate instance, so the hook is removed with the same instance it was added with.
        _hook = WndProc;
    }

    public event EventHandler? Pressed;

    public void Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        _messageSource?.RemoveHook(_hook);
        _messageSource = new HwndSourceHotkeyWindowMessageSource(window);
        _messageSource.AddHook(_hook);
    }

    /// <summary>
    /// Replaces the previous registration. A failure is returned with its Win32 error code (1409
    /// when another program holds the combination), not thrown.
    /// </summary>
    public HotkeyRegistrationResult Register(ModifierKeys modifiers, Key key)
    {
        if (_messageSource is null)
        {
            throw new InvalidOperationException("The hotkey service must be attached to a window before registering.");
        }

        Unregister();
        if (key == Key.PrintScreen && modifiers == ModifierKeys.None)
        {
            return _printScreenHook.Register(modifiers, RaisePressed);
        }

        var result = _registrationPlatform.RegisterHotKey(
            _messageSource.Handle,
            HotkeyId,
            (uint)modifiers | ModNoRepeat,
            (uint)KeyInterop.VirtualKeyFromKey(key));
        _isSystemHotkeyRegistered = result.Succeeded;
        return result;
    }

    public void Dispose()
    {
        Unregister();
        _messageSource?.RemoveHook(_hook);
        _messageSource = null;
    }

    private void Unregister()
    {
        if (_isSystemHotkeyRegistered && _messageSource is not null)
        {
            _registrationPlatform.UnregisterHotKey(_messageSource.Handle, HotkeyId);
        }

        _isSystemHotkeyRegistered = false;
        _printScreenHook.Unregister();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            handled = true;
            RaisePressed();
        }

        return IntPtr.Zero;
    }

    private void RaisePressed()
    {
        Pressed?.Invoke(this, EventArgs.Empty);
    }
}
