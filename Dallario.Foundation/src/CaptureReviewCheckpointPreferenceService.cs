/*
 * Persists one preview-before-editing flag as indented JSON in capture-review-checkpoint.json.
 * Load, Save and GetSettingsFilePath all pick the folder through ResolveRequestedSettingsDirectory
 * and then ResolveSettingsDirectory, so reads and writes resolve to the same place. Load returns
 * the disabled default instead of throwing when the file is absent, unreadable or not valid JSON,
 * while Save lets file-system errors reach the caller.
 */
using System.Text.Json;

namespace Dallario;

public sealed class CaptureReviewCheckpointPreferenceService
{
    private const string SettingsFileName = "capture-review-checkpoint.json";
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
    };
    /// <summary>
    /// Kept exactly as given, possibly null or blank; blank values are only treated as absent
    /// later, during resolution.
    /// </summary>
    private readonly string? _settingsDirectory;

    public CaptureReviewCheckpointPreferenceService(
        string? settingsDirectory = null)
    {
        _settingsDirectory = settingsDirectory;
    }

    public CaptureReviewCheckpointPreferences Load(
        string? settingsDirectory = null)
    {
        // Directory precedence is this call's argument, then the constructor's, then roaming
        // ApplicationData\Dallario. Blank strings count as absent.
        var filePath = GetSettingsFilePath(
            ResolveRequestedSettingsDirectory(settingsDirectory));
        // A missing file is the normal first-run case, not an error.
        if (!File.Exists(filePath))
        {
            return GetDefault();
        }

        try
        {
            // A file holding the JSON literal null deserializes to null, hence the fallback to the
            // default.
            return JsonSerializer.Deserialize<
                CaptureReviewCheckpointPreferences>(
                    File.ReadAllText(filePath),
                    SerializerOptions) ?? GetDefault();
        }
        catch
        {
            // Any failure, whether reading the file or parsing it, yields the default so a damaged
            // file does not stop the caller.
            return GetDefault();
        }
    }

    public void Save(
        CaptureReviewCheckpointPreferences preferences,
        string? settingsDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        var requestedSettingsDirectory = ResolveRequestedSettingsDirectory(
            settingsDirectory);
        // Creates the folder and any missing parents before writing, and does nothing if it
        // already exists.
        Directory.CreateDirectory(
            ResolveSettingsDirectory(requestedSettingsDirectory));
        var json = JsonSerializer.Serialize(preferences, SerializerOptions);
        // Replaces any existing file in full; unlike Load, errors here are not caught.
        File.WriteAllText(
            GetSettingsFilePath(requestedSettingsDirectory),
            json);
    }

    /// <summary>
    /// Resolving twice, as Load does, is harmless because a non-blank value passes through
    /// unchanged. Example: argument "  " with constructor directory "cfg" gives
    /// cfg\capture-review-checkpoint.json.
    /// </summary>
    internal string GetSettingsFilePath(string? settingsDirectory = null)
    {
        return Path.Combine(
            ResolveSettingsDirectory(
                ResolveRequestedSettingsDirectory(settingsDirectory)),
            SettingsFileName);
    }

    private static CaptureReviewCheckpointPreferences GetDefault()
    {
        return new CaptureReviewCheckpointPreferences(
            PreviewBeforeEditingEnabled: false);
    }

    /// <summary>
    /// Second stage: a non-blank value wins, otherwise the current user's roaming ApplicationData
    /// folder plus a Dallario subfolder.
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
    /// First stage: null, empty and whitespace arguments defer to the constructor's directory,
    /// which may itself be blank.
    /// </summary>
    private string? ResolveRequestedSettingsDirectory(
        string? settingsDirectory)
    {
        return string.IsNullOrWhiteSpace(settingsDirectory)
            ? _settingsDirectory
            : settingsDirectory;
    }
}
