/*
 * Stores region-size presets as an indented JSON list in region-size-presets.json. Load and Save
 * both pass through Normalize, which rebuilds each entry with CreatePreset. That trims the name
 * and ID, drops entries that fail validation and keeps only the first of any IDs that match
 * case-insensitively. When nothing survives, the three built-in defaults are used instead. The
 * directory is chosen per call: the call's argument first, then the constructor's directory. A
 * missing or unreadable file yields the defaults rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Dallario;

public sealed record RegionSizePresetDefinition(string Id, string DisplayName, int Width, int Height)
{
    /// <summary>
    /// For example, "Widescreen · 1280 x 720".
    /// </summary>
    public string SummaryLabel => $"{DisplayName} · {Width} x {Height}";
}

public sealed class RegionSizePresetConfigurationService
{
    private const string SettingsFileName = "region-size-presets.json";
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };
    private readonly string? _settingsDirectory;

    public RegionSizePresetConfigurationService(string? settingsDirectory = null)
    {
        _settingsDirectory = settingsDirectory;
    }

    public IReadOnlyList<RegionSizePresetDefinition> Load(string? settingsDirectory = null)
    {
        var filePath = GetSettingsFilePath(ResolveRequestedSettingsDirectory(settingsDirectory));
        if (!File.Exists(filePath))
        {
            // A missing file gives the built-in defaults without creating the file.
            return CreateDefaultPresets();
        }

        try
        {
            var json = File.ReadAllText(filePath);
            var loaded = JsonSerializer.Deserialize<List<RegionSizePresetDefinition>>(json, SerializerOptions);
            // Deserializing the JSON literal null returns null, which Normalize turns into the
            // defaults.
            return Normalize(loaded);
        }
        catch
        {
            // Any read or parse failure gives the defaults; the unreadable file is left in place
            // until the next Save overwrites it.
            return CreateDefaultPresets();
        }
    }

    public void Save(IEnumerable<RegionSizePresetDefinition> presets, string? settingsDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(presets);
        // Because of normalization, saving an empty or fully invalid collection writes the three
        // defaults.
        var normalizedPresets = Normalize(presets);
        var resolvedDirectory = ResolveRequestedSettingsDirectory(settingsDirectory);
        // Creates the folder if it is missing; this does nothing when it already exists.
        Directory.CreateDirectory(ResolveSettingsDirectory(resolvedDirectory));
        var json = JsonSerializer.Serialize(normalizedPresets, SerializerOptions);
        File.WriteAllText(GetSettingsFilePath(resolvedDirectory), json);
    }

    public RegionSizePresetDefinition CreatePreset(string displayName, int width, int height, string? id = null)
    {
        // A whitespace-only name becomes empty and is rejected below.
        var normalizedDisplayName = string.IsNullOrWhiteSpace(displayName) ? string.Empty : displayName.Trim();
        if (string.IsNullOrWhiteSpace(normalizedDisplayName))
        {
            throw new InvalidOperationException("A preset name is required.");
        }

        if (width <= 0)
        {
            throw new InvalidOperationException("Preset width must be greater than zero.");
        }

        if (height <= 0)
        {
            throw new InvalidOperationException("Preset height must be greater than zero.");
        }

        // A blank ID gets a new GUID in "N" format (32 hex digits, no hyphens), so an entry loaded
        // without an ID gets a fresh one on every normalization until it is saved.
        return new RegionSizePresetDefinition(
            string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id.Trim(),
            normalizedDisplayName,
            width,
            height);
    }

    internal string GetSettingsFilePath(string? settingsDirectory = null)
    {
        return Path.Combine(ResolveSettingsDirectory(ResolveRequestedSettingsDirectory(settingsDirectory)), SettingsFileName);
    }

    /// <summary>
    /// Fixed IDs keep the defaults stable across loads and saves.
    /// </summary>
    internal IReadOnlyList<RegionSizePresetDefinition> CreateDefaultPresets()
    {
        return
        [
            CreatePreset("Documentation", 800, 600, "doc-800x600"),
            CreatePreset("Widescreen", 1280, 720, "wide-1280x720"),
            CreatePreset("Square", 640, 640, "square-640x640")
        ];
    }

    private IReadOnlyList<RegionSizePresetDefinition> Normalize(IEnumerable<RegionSizePresetDefinition>? presets)
    {
        if (presets == null)
        {
            return CreateDefaultPresets();
        }

        var normalizedPresets = new List<RegionSizePresetDefinition>();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var preset in presets)
        {
            // A JSON array can contain null elements, which are skipped.
            if (preset is null)
            {
                continue;
            }

            RegionSizePresetDefinition normalized;
            try
            {
                normalized = CreatePreset(preset.DisplayName, preset.Width, preset.Height, preset.Id);
            }
            catch
            {
                // An entry with a blank name or a non-positive width or height is dropped rather
                // than failing the whole list.
                continue;
            }

            // Add returns false for a duplicate, so of "doc-800x600" and "DOC-800x600" only the
            // first is kept.
            if (seenIds.Add(normalized.Id))
            {
                normalizedPresets.Add(normalized);
            }
        }

        return normalizedPresets.Count > 0 ? normalizedPresets : CreateDefaultPresets();
    }

    private static string ResolveSettingsDirectory(string? settingsDirectory)
    {
        if (!string.IsNullOrWhiteSpace(settingsDirectory))
        {
            return settingsDirectory;
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dallario");
    }

    /// <summary>
    /// An argument passed to this call takes priority over the constructor's directory. If both are
    /// null, ResolveSettingsDirectory falls back to %AppData%\Dallario.
    /// </summary>
    private string? ResolveRequestedSettingsDirectory(string? settingsDirectory)
    {
        if (!string.IsNullOrWhiteSpace(settingsDirectory))
        {
            return settingsDirectory;
        }

        return _settingsDirectory;
    }
}
