/*
 * Value records for a hotkey registration outcome and a modifier-plus-key combination.
 */
namespace Dallario.Models;

using System.Windows.Input;

public readonly record struct HotkeyRegistrationResult(bool Succeeded, int ErrorCode);

public readonly record struct HotkeyConfiguration(ModifierKeys Modifiers, Key Key);
