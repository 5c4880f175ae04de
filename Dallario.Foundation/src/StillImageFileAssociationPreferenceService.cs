/*
 * Loads and saves the still-image file types the user wants associated, as an indented JSON file
 * in a settings directory. The directory comes from the call's argument, else the constructor's,
 * else a Dallario folder under roaming application data. Both loading and saving run through
 * Normalize, which trims the ids, keeps only ids known to the catalog and removes duplicates. A
 * missing or unreadable file yields every selectable type.
 */
using System.Text.Json;
using System.IO;

namespace Dallario;

public sealed record StillImageFileAssociationPreferences(IReadOnlyList<string> SelectedTypeIds);

public sealed class StillImageFileAssociationPreferenceService
{
    private const string SettingsFileName = "still-image-file-associations.json";
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    /// <summary>
    /// May be null or blank, in which case the roaming application data fallback applies.
    /// </summary>
    private readonly string? _settingsDirectory;

    public StillImageFileAssociationPreferenceService(string? settingsDirectory = null)
    {
        _settingsDirectory = settingsDirectory;
    }

    public StillImageFileAssociationPreferences Load(string? settingsDirectory = null)
    {
        var effectiveSettingsDirectory = ResolveRequestedSettingsDirectory(settingsDirectory);
        var path = GetSettingsFilePath(effectiveSettingsDirectory);
        // A missing file selects all types. A saved empty list is different: Normalize keeps it as
        // no selection.
        if (!File.Exists(path))
        {
            return GetDefault();
        }

        try
        {
            return Normalize(JsonSerializer.Deserialize<StillImageFileAssociationPreferences>(File.ReadAllText(path), SerializerOptions));
        }
        catch
        {
            return GetDefault();
        }
    }

    public void Save(StillImageFileAssociationPreferences preferences, string? settingsDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(preferences);

        var effectiveSettingsDirectory = ResolveRequestedSettingsDirectory(settingsDirectory);
        // The folder must exist before WriteAllText, which does not create directories.
        Directory.CreateDirectory(ResolveSettingsDirectory(effectiveSettingsDirectory));
        var json = JsonSerializer.Serialize(Normalize(preferences), SerializerOptions);
        File.WriteAllText(GetSettingsFilePath(effectiveSettingsDirectory), json);
    }

    internal string GetSettingsFilePath(string? settingsDirectory = null)
    {
        return Path.Combine(ResolveSettingsDirectory(ResolveRequestedSettingsDirectory(settingsDirectory)), SettingsFileName);
    }

    /// <summary>
    /// Example: if the catalog knows "png", then [" PNG ", "png", "", "xyz"] becomes ["PNG"].
    /// Blanks are dropped, the rest are trimmed, unknown ids are removed, and duplicates merge
    /// case-insensitively, keeping the first spelling.
    /// </summary>
    internal static StillImageFileAssociationPreferences Normalize(StillImageFileAssociationPreferences? preferences)
    {
        if (preferences is null)
        {
            return GetDefault();
        }

        var knownIds = StillImageFileTypeCatalog.GetAssociationSelectableDefinitions().Select(definition => definition.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new StillImageFileAssociationPreferences(
            (preferences.SelectedTypeIds ?? Array.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Where(knownIds.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray());
    }

    private static StillImageFileAssociationPreferences GetDefault()
    {
        return new StillImageFileAssociationPreferences(
            StillImageFileTypeCatalog.GetAssociationSelectableDefinitions().Select(definition => definition.Id).ToArray());
    }

    /// <summary>
    /// An empty directory argument falls back to an "Dallario" folder under the roaming application
    /// data folder.
    /// </summary>
    private static string ResolveSettingsDirectory(string? settingsDirectory)
    {
        if (!string.IsNullOrWhiteSpace(settingsDirectory))
        {
            return settingsDirectory;
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dallario");
    }

    /// <summary>
    /// Prefers the call's directory over the constructor's. The result may still be null or blank,
    /// which ResolveSettingsDirectory turns into the fallback folder.
    /// </summary>
    private string? ResolveRequestedSettingsDirectory(string? settingsDirectory)
    {
        return string.IsNullOrWhiteSpace(settingsDirectory) ? _settingsDirectory : settingsDirectory;
    }
}
