/*
 * Manages named still-capture profiles (region, fullscreen or active window, each with a delay)
 * stored as an indented JSON array with enum names. Loading and saving both pass every profile
 * through CreateProfile's validation, keep the first profile per Id and sort by name (ignoring
 * case), then by mode. Loading is lenient: a missing or unreadable file gives an empty list, and
 * invalid entries are skipped. Saving throws on any invalid profile and writes through a temp file
 * that then replaces the target. The directory is chosen in this order: the per-call argument, the
 * constructor value, then a roaming app-data folder.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dallario.Models;

namespace Dallario.Services;

public sealed class StillCaptureProfileService
{
    private const string SettingsFileName = "still-capture-profiles.json";
    /// <summary>
    /// Shared by load and save; the string enum converter stores modes by name, so saved files read
    /// back the same way.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string? _settingsDirectory;

    public StillCaptureProfileService(string? settingsDirectory = null)
    {
        _settingsDirectory = settingsDirectory;
    }

    public IReadOnlyList<StillCaptureProfile> LoadProfiles(string? settingsDirectory = null)
    {
        var normalizedSettingsDirectory = ResolveRequestedSettingsDirectory(settingsDirectory);
        var settingsFilePath = GetSettingsFilePath(normalizedSettingsDirectory);
        // A missing file is treated as "no profiles yet", not as an error.
        if (!File.Exists(settingsFilePath))
        {
            return [];
        }

        try
        {
            var json = File.ReadAllText(settingsFilePath);
            var dtos = JsonSerializer.Deserialize<List<StillCaptureProfileDto>>(json, SerializerOptions);
            if (dtos is null)
            {
                return [];
            }

            // Entries that fail validation turn into null in MapProfile and are dropped by OfType.
            // Grouping keeps the earliest entry in file order for each duplicated Id, and only
            // then sorts.
            return dtos
                .Select(MapProfile)
                .OfType<StillCaptureProfile>()
                .GroupBy(profile => profile.Id)
                .Select(group => group.First())
                .OrderBy(profile => profile.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(profile => profile.Mode)
                .ToArray();
        }
        catch
        {
            // Any read or parse failure looks the same as an empty store, so a later SaveProfiles
            // overwrites the corrupt file.
            return [];
        }
    }

    public void SaveProfiles(IEnumerable<StillCaptureProfile> profiles, string? settingsDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(profiles);

        // Each profile goes through CreateProfile, so a single invalid one (blank name, negative
        // delay, unsupported mode) throws before anything is written. Active-window delays are
        // reset to 0 here.
        var normalizedProfiles = profiles
            .Select(NormalizeProfile)
            .GroupBy(profile => profile.Id)
            .Select(group => group.First())
            .OrderBy(profile => profile.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(profile => profile.Mode)
            .ToArray();

        var normalizedSettingsDirectory = ResolveRequestedSettingsDirectory(settingsDirectory);
        // The folder is created first so that writing the temp file below cannot fail for a
        // missing directory.
        Directory.CreateDirectory(ResolveSettingsDirectory(normalizedSettingsDirectory));

        var payload = JsonSerializer.Serialize(
            normalizedProfiles.Select(profile => new StillCaptureProfileDto
            {
                Id = profile.Id,
                Name = profile.Name,
                Mode = profile.Mode,
                DelaySeconds = profile.DelaySeconds
            }).ToArray(),
            SerializerOptions);

        var settingsFilePath = GetSettingsFilePath(normalizedSettingsDirectory);
        // The GUID gives each temp file a unique name next to the target. The settings file is
        // replaced only after the whole payload has been written.
        var tempFilePath = $"{settingsFilePath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(tempFilePath, payload);
        File.Move(tempFilePath, settingsFilePath, overwrite: true);
    }

    public StillCaptureProfile CreateProfile(string name, CaptureMode mode, int delaySeconds, Guid? id = null)
    {
        var normalizedName = string.IsNullOrWhiteSpace(name)
            ? throw new ArgumentException("A capture-profile name is required.", nameof(name))
            : name.Trim();

        if (delaySeconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(delaySeconds), "Delay must not be negative.");
        }

        // Negative delays are rejected above before this point, so ActiveWindow with -1 still
        // throws. Otherwise ActiveWindow always stores 0: (ActiveWindow, 5) becomes 0, while
        // (Region, 5) stays 5.
        var normalizedDelay = mode switch
        {
            CaptureMode.Region or CaptureMode.Fullscreen => delaySeconds,
            CaptureMode.ActiveWindow => 0,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), "Only region, fullscreen, and active-window still profiles are supported.")
        };

        // A new Guid is made only when none is passed; load and save pass the existing Id, so
        // identities stay stable across round trips.
        return new StillCaptureProfile(id ?? Guid.NewGuid(), normalizedName, mode, normalizedDelay);
    }

    public string FormatModeLabel(CaptureMode mode)
    {
        return mode switch
        {
            CaptureMode.Region => "Region",
            CaptureMode.Fullscreen => "Fullscreen",
            CaptureMode.ActiveWindow => "Window",
            _ => throw new ArgumentOutOfRangeException(nameof(mode), "Only still capture modes are supported for named profiles.")
        };
    }

    public string FormatSummary(StillCaptureProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var modeLabel = FormatModeLabel(profile.Mode);
        // Region with 3 gives "Region · 3s delay", and a delay of 0 gives "Region · No delay".
        // Unsupported modes throw in FormatModeLabel.
        return profile.DelaySeconds > 0
            ? $"{modeLabel} · {profile.DelaySeconds}s delay"
            : $"{modeLabel} · No delay";
    }

    public string CreateSuggestedName(CaptureMode mode, int delaySeconds)
    {
        // (Fullscreen, 5) gives "Fullscreen 5s" and (ActiveWindow, 0) gives "Window". The delay is
        // used as passed, with no mode-based reset.
        return delaySeconds > 0
            ? $"{FormatModeLabel(mode)} {delaySeconds}s"
            : FormatModeLabel(mode);
    }

    internal string GetSettingsFilePath(string? settingsDirectory = null)
    {
        // The same two-step lookup as load and save, so tests can read the exact path that will be
        // used.
        return Path.Combine(ResolveSettingsDirectory(ResolveRequestedSettingsDirectory(settingsDirectory)), SettingsFileName);
    }

    private StillCaptureProfile NormalizeProfile(StillCaptureProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return CreateProfile(profile.Name, profile.Mode, profile.DelaySeconds, profile.Id);
    }

    private static StillCaptureProfile? MapProfile(StillCaptureProfileDto dto)
    {
        try
        {
            // A throwaway instance is enough, because CreateProfile reads no instance state. Any
            // validation exception turns into null, which skips that entry.
            return new StillCaptureProfileService().CreateProfile(dto.Name, dto.Mode, dto.DelaySeconds, dto.Id);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A blank directory falls back to an "Dallario" folder under the user's roaming application
    /// data.
    /// </summary>
    private static string ResolveSettingsDirectory(string? settingsDirectory)
    {
        // A non-blank directory is returned unchanged, with no trimming and no conversion to a
        // full path.
        if (!string.IsNullOrWhiteSpace(settingsDirectory))
        {
            return settingsDirectory;
        }

        var appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appDataDirectory, "Dallario");
    }

    private string? ResolveRequestedSettingsDirectory(string? settingsDirectory)
    {
        // A null, empty or whitespace argument defers to the constructor value, which may itself
        // be null and then leads to the app-data default.
        return string.IsNullOrWhiteSpace(settingsDirectory) ? _settingsDirectory : settingsDirectory;
    }

    /// <summary>
    /// Plain serialization shape for the profile. Name defaults to empty, so a JSON entry without a
    /// name fails validation and is skipped on load.
    /// </summary>
    private sealed class StillCaptureProfileDto
    {
        public Guid Id { get; init; }
        public CaptureMode Mode { get; init; }
        public int DelaySeconds { get; init; }
        public string Name { get; init; } = string.Empty;
    }
}
