/*
 * Classifies one WPF key event during shortcut recording. It first resolves the real key hidden
 * behind the System, IME and dead-character placeholders, then tests the result in a fixed order:
 * no key, Esc alone, a bare modifier, and finally whether the configuration service accepts the
 * modifiers plus key.
 */
using System.Windows.Input;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal enum EditorHotkeyRecordingOutcomeKind
{
    Ignored,
    Recorded,
    Canceled,
    ModifierPending,
    Unsupported
}

/// <summary>
/// Configuration is filled only for Recorded; every other kind leaves it null.
/// </summary>
internal sealed record EditorHotkeyRecordingOutcome(
    EditorHotkeyRecordingOutcomeKind Kind,
    HotkeyConfiguration? Configuration = null);

internal sealed class EditorHotkeyRecordingService
{
    private readonly HotkeyConfigurationService _hotkeyConfigurationService;

    public EditorHotkeyRecordingService(HotkeyConfigurationService hotkeyConfigurationService)
    {
        _hotkeyConfigurationService = hotkeyConfigurationService ?? throw new ArgumentNullException(nameof(hotkeyConfigurationService));
    }

    public EditorHotkeyRecordingOutcome Process(
        Key key,
        Key systemKey,
        Key imeProcessedKey,
        Key deadCharProcessedKey,
        ModifierKeys modifiers)
    {
        var effectiveKey = ResolveEffectiveKey(key, systemKey, imeProcessedKey, deadCharProcessedKey);
        if (effectiveKey == Key.None)
        {
            return new EditorHotkeyRecordingOutcome(EditorHotkeyRecordingOutcomeKind.Ignored);
        }

        // Esc cancels only without modifiers; Ctrl+Esc falls through and is judged by TryCreate.
        if (effectiveKey == Key.Escape && modifiers == ModifierKeys.None)
        {
            return new EditorHotkeyRecordingOutcome(EditorHotkeyRecordingOutcomeKind.Canceled);
        }

        // This check comes before TryCreate, so pressing Ctrl alone reports ModifierPending
        // instead of Unsupported.
        if (_hotkeyConfigurationService.IsModifierKey(effectiveKey))
        {
            return new EditorHotkeyRecordingOutcome(EditorHotkeyRecordingOutcomeKind.ModifierPending);
        }

        if (!_hotkeyConfigurationService.TryCreate(modifiers, effectiveKey, out var configuration))
        {
            return new EditorHotkeyRecordingOutcome(EditorHotkeyRecordingOutcomeKind.Unsupported);
        }

        return new EditorHotkeyRecordingOutcome(EditorHotkeyRecordingOutcomeKind.Recorded, configuration);
    }

    /// <summary>
    /// Example: Alt+F4 arrives as Key.System with systemKey F4, which gives F4; if the companion
    /// value is Key.None, Process returns Ignored.
    /// </summary>
    internal static Key ResolveEffectiveKey(Key key, Key systemKey, Key imeProcessedKey, Key deadCharProcessedKey)
    {
        return key switch
        {
            Key.System => systemKey,
            Key.ImeProcessed => imeProcessedKey,
            Key.DeadCharProcessed => deadCharProcessedKey,
            _ => key
        };
    }
}
