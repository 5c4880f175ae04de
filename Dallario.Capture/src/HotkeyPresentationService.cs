using System.ComponentModel;
using System.Globalization;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Words the hotkey registration outcome for the tray balloon and the Editor's hotkey status. The
/// Editor picks its recovery hint by matching "already in use" in this text.
/// </summary>
public sealed class HotkeyPresentationService
{
    /// <summary>
    /// ERROR_HOTKEY_ALREADY_REGISTERED: another program holds the same key combination.
    /// </summary>
    private const int HotkeyAlreadyRegisteredError = 1409;

    public string FormatSidebarStatus(HotkeyRegistrationResult result, string hotkeyLabel)
    {
        if (result.Succeeded)
        {
            return $"Hotkey {hotkeyLabel} is ready.";
        }

        if (result.ErrorCode == HotkeyAlreadyRegisteredError)
        {
            return $"Hotkey {hotkeyLabel} is already in use by another app.";
        }

        // Code 0 means the failure was not a Win32 error (for example an exception during setup).
        return result.ErrorCode == 0
            ? $"Hotkey {hotkeyLabel} could not be registered."
            : string.Create(CultureInfo.InvariantCulture, $"Hotkey {hotkeyLabel} could not be registered: {new Win32Exception(result.ErrorCode).Message} (error {result.ErrorCode}).");
    }
}
