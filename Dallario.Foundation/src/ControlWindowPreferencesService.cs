/*
 * Persists whether the control window stays on top as indented JSON in control-window.json, by the
 * same steps as the checkpoint preference service. The folder is the per-call argument, then the
 * constructor value, then roaming ApplicationData\Dallario, chosen the same way by Load, Save and
 * GetSettingsFilePath. Load falls back to StayOnTop false when the file is absent, empty or
 * unreadable; Save creates the folder and overwrites the file.
 */
using System.Text.Json;

namespace Dallario;

public sealed class ControlWindowPreferencesService
{
    private const string SettingsFileName = "control-window.json";
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
    };
    private readonly string? _settingsDirectory;

    public ControlWindowPreferencesService(
        string? settingsDirectory = null)
    {
        _settingsDirectory = settingsDirectory;
    }

    public ControlWindowPreferences Load(
        string? settingsDirectory = null)
    {
        // A per-call directory overrides the constructor's. If both are blank, roaming
        // ApplicationData\Dallario is used.
        var filePath = GetSettingsFilePath(
            ResolveRequestedSettingsDirectory(settingsDirectory));
        // No file yet means defaults, without attempting a read.
        if (!File.Exists(filePath))
        {
            return GetDefault();
        }

        try
        {
            // Property names match case-sensitively because the options set only indentation; a
            // JSON null yields the default.
            return JsonSerializer.Deserialize<
                ControlWindowPreferences>(
                    File.ReadAllText(filePath),
                    SerializerOptions) ?? GetDefault();
        }
        catch
        {
            // Parse errors and I/O failures such as a locked file are swallowed here, so callers
            // get a usable value.
            return GetDefault();
        }
    }

    public void Save(
        ControlWindowPreferences preferences,
        string? settingsDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        var requestedSettingsDirectory = ResolveRequestedSettingsDirectory(
            settingsDirectory);
        // Needed on first save, when the Dallario folder may not exist yet.
        Directory.CreateDirectory(
            ResolveSettingsDirectory(requestedSettingsDirectory));
        var json = JsonSerializer.Serialize(preferences, SerializerOptions);
        // Writes the whole file in one call, replacing earlier contents; exceptions propagate to
        // the caller.
        File.WriteAllText(
            GetSettingsFilePath(requestedSettingsDirectory),
            json);
    }

    /// <summary>
    /// Example: with no directory given anywhere, the result is roaming
    /// ApplicationData\Dallario\control-window.json.
    /// </summary>
    internal string GetSettingsFilePath(string? settingsDirectory = null)
    {
        return Path.Combine(
            ResolveSettingsDirectory(
                ResolveRequestedSettingsDirectory(settingsDirectory)),
            SettingsFileName);
    }

    private static ControlWindowPreferences GetDefault()
    {
        return new ControlWindowPreferences(
            StayOnTop: false);
    }

    /// <summary>
    /// Receives a value already passed through ResolveRequestedSettingsDirectory; only a
    /// still-blank value falls back to the roaming folder.
    /// </summary>
    private static string ResolveSettingsDirectory(string? settingsDirectory)
    {
        if (!string.IsNullOrWhiteSpace(settingsDirectory))
        {
            return settingsDirectory;
        }

        return Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            "Dallario");
    }

    /// <summary>
    /// Blank per-call values are ignored rather than taken as a path, which keeps Load and Save on
    /// the constructor's folder.
    /// </summary>
    private string? ResolveRequestedSettingsDirectory(
        string? settingsDirectory)
    {
        return string.IsNullOrWhiteSpace(settingsDirectory)
            ? _settingsDirectory
            : settingsDirectory;
    }
}
