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
