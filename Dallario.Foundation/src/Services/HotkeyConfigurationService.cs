using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Stores the global capture hotkey in one settings file and decides which key chords are allowed:
/// any non-modifier key with Ctrl/Alt/Shift/Win, or Print Screen or an F-key on its own.
/// </summary>
public sealed class HotkeyConfigurationService
{
    private const string SettingsFileName = "hotkey-settings.json";
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// A missing, unreadable or unsupported setting gives the default, so the hosts always have a
    /// hotkey to register.
    /// </summary>
    public HotkeyConfiguration Load(string? settingsDirectory = null)
    {
        var filePath = GetSettingsFilePath(settingsDirectory);
        if (!File.Exists(filePath))
        {
            return GetDefault();
        }

        try
        {
            var configuration = JsonSerializer.Deserialize<HotkeyConfiguration>(File.ReadAllText(filePath), SerializerOptions);
            return Normalize(configuration);
        }
        catch
        {
            return GetDefault();
        }
    }

    /// <summary>
    /// The normalized chord is written to a sibling temporary file and moved over the target, so a
    /// reader never sees a half-written file. Write failures are thrown to the caller.
    /// </summary>
    public void Save(HotkeyConfiguration configuration, string? settingsDirectory = null)
    {
        var json = JsonSerializer.Serialize(Normalize(configuration), SerializerOptions);
        AtomicLocalExportPublishService.WriteFile(
            GetSettingsFilePath(settingsDirectory),
            temporaryFilePath => File.WriteAllText(temporaryFilePath, json));
    }

    /// <summary>
    /// Ctrl + Shift + S.
    /// </summary>
    public HotkeyConfiguration GetDefault() => new(ModifierKeys.Control | ModifierKeys.Shift, Key.S);

    /// <summary>
    /// A chord that TryCreate rejects is replaced by the default.
    /// </summary>
    public HotkeyConfiguration Normalize(HotkeyConfiguration configuration) =>
        TryCreate(configuration.Modifiers, configuration.Key, out var normalized) ? normalized : GetDefault();

    /// <summary>
    /// Modifiers come first in a fixed order, for example "Ctrl + Shift + S" or "PrintScreen".
    /// </summary>
    public string FormatLabel(HotkeyConfiguration configuration)
    {
        var parts = new List<string>(5);
        if (configuration.Modifiers.HasFlag(ModifierKeys.Control))
        {
            parts.Add("Ctrl");
        }

        if (configuration.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }

        if (configuration.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }

        if (configuration.Modifiers.HasFlag(ModifierKeys.Windows))
        {
            parts.Add("Win");
        }

        parts.Add(FormatKey(configuration.Key));
        return string.Join(" + ", parts);
    }

    public bool IsModifierKey(Key key) => key is
        Key.LeftCtrl or Key.RightCtrl or
        Key.LeftAlt or Key.RightAlt or
        Key.LeftShift or Key.RightShift or
        Key.LWin or Key.RWin;

    /// <summary>
    /// Without modifiers only Print Screen and F1-F24 are accepted, since a bare letter as a global
    /// hotkey would swallow ordinary typing.
    /// </summary>
    public bool TryCreate(ModifierKeys modifiers, Key key, out HotkeyConfiguration configuration)
    {
        configuration = default;
        const ModifierKeys supportedModifiers = ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift | ModifierKeys.Windows;
        if (key == Key.None ||
            IsModifierKey(key) ||
            (modifiers & ~supportedModifiers) != ModifierKeys.None)
        {
            return false;
        }

        if (modifiers == ModifierKeys.None &&
            key != Key.PrintScreen &&
            key is not (>= Key.F1 and <= Key.F24))
        {
            return false;
        }

        configuration = new HotkeyConfiguration(modifiers, key);
        return true;
    }

    /// <summary>
    /// Key.PrintScreen shares its value with Key.Snapshot, and digit keys are named D0-D9, so those
    /// are spelled out.
    /// </summary>
    private static string FormatKey(Key key) => key switch
    {
        Key.PrintScreen => "PrintScreen",
        >= Key.D0 and <= Key.D9 => (key - Key.D0).ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => key.ToString()
    };

    private static string GetSettingsFilePath(string? settingsDirectory)
    {
        var directory = string.IsNullOrWhiteSpace(settingsDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dallario")
            : settingsDirectory;
        return Path.Combine(directory, SettingsFileName);
    }
}
