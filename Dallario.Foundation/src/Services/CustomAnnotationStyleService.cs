/*
 * Stores user-defined annotation style presets as an indented JSON array in
 * annotation-styles.json, kept in a given directory or in a Dallario folder under the roaming
 * application data folder. Save writes only styles flagged IsCustom and turns their colors into
 * #RRGGBB text. Load reads the file back, drops each entry that fails validation, and returns an
 * empty list when the file is missing or cannot be read. Upsert replaces a style by key and
 * re-sorts the list, and CreateCustomStyle builds a new or edited preset, so both produce the list
 * that Save then persists.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using Dallario.Models;

namespace Dallario.Services;

public sealed class CustomAnnotationStyleService
{
    private const string SettingsFileName = "annotation-styles.json";
    /// <summary>
    /// The same options are used for reading and writing, and no naming policy is set, so the JSON
    /// property names are the DTO's PascalCase names, and matching them on read is case-sensitive.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
    };

    public IReadOnlyList<AnnotationStyle> Load(string? settingsDirectory = null)
    {
        var filePath = GetSettingsFilePath(settingsDirectory);
        if (!File.Exists(filePath))
        {
            return [];
        }

        // The bare catch turns any I/O or JSON error into an empty result, so a corrupt file reads
        // the same as having no presets.
        try
        {
            var json = File.ReadAllText(filePath);
            var dtos = JsonSerializer.Deserialize<List<AnnotationStyleDto>>(json, SerializerOptions);
            if (dtos is null || dtos.Count == 0)
            {
                return [];
            }

            // TryMapDtoToStyle returns null for an invalid entry, and OfType removes those nulls,
            // so one bad entry is skipped while the valid ones still load.
            return dtos
                .Select(TryMapDtoToStyle)
                .OfType<AnnotationStyle>()
                .ToArray();
        }
        catch
        {
            return [];
        }
    }

    public void Save(IReadOnlyList<AnnotationStyle> customStyles, string? settingsDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(customStyles);

        var filePath = GetSettingsFilePath(settingsDirectory);
        // GetDirectoryName cannot return null here because the path was built by combining a
        // directory with a file name, and CreateDirectory does nothing when the folder already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

        // Built-in styles are filtered out, so the whole style list can be passed in. Colors lose
        // their alpha channel, and an empty dash array is stored as null.
        var payload = customStyles
            .Where(style => style.IsCustom)
            .Select(style => new AnnotationStyleDto
            {
                Key = style.Key,
                Label = style.Label,
                FamilyKey = style.FamilyKey,
                FamilyLabel = style.FamilyLabel,
                StrokeColor = FormatHexColor(style.StrokeColor),
                StrokeThickness = style.StrokeThickness,
                StrokeOpacity = style.StrokeOpacity,
                FillColor = style.FillColor.HasValue ? FormatHexColor(style.FillColor.Value) : null,
                FillOpacity = style.FillOpacity,
                StrokeDashArray = style.StrokeDashArray.Count > 0
                    ? style.StrokeDashArray.ToArray()
                    : null,
                RedactionEffectKind = style.RedactionEffectKind?.ToString(),
                RedactionEffectStrength = style.RedactionEffectStrength,
            })
            .ToArray();

        var json = JsonSerializer.Serialize(payload, SerializerOptions);
        File.WriteAllText(filePath, json);
    }

    public IReadOnlyList<AnnotationStyle> Upsert(
        IReadOnlyList<AnnotationStyle> existingStyles,
        AnnotationStyle style)
    {
        ArgumentNullException.ThrowIfNull(existingStyles);
        ArgumentNullException.ThrowIfNull(style);

        // Keys are compared case-insensitively, so "custom-AB" replaces "custom-ab". The incoming
        // style always wins, and the result is sorted by FamilyLabel and then by Label.
        var updated = existingStyles
            .Where(existing => !string.Equals(existing.Key, style.Key, StringComparison.OrdinalIgnoreCase))
            .ToList();
        updated.Add(style);

        return updated
            .OrderBy(existing => existing.FamilyLabel, StringComparer.OrdinalIgnoreCase)
            .ThenBy(existing => existing.Label, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public AnnotationStyle CreateCustomStyle(
        AnnotationStyle? existingStyle,
        string label,
        AnnotationStyleFamily family,
        Color strokeColor,
        double strokeThickness,
        double strokeOpacity,
        Color? fillColor,
        double fillOpacity)
    {
        ArgumentNullException.ThrowIfNull(family);

        var normalizedLabel = string.IsNullOrWhiteSpace(label)
            ? throw new ArgumentException("A label is required.", nameof(label))
            : label.Trim();

        // Editing a custom style keeps its key, so a later Upsert replaces it in place. Starting
        // from a built-in style or from nothing gets a new key, "custom-" followed by 32 hex
        // digits.
        var key = existingStyle?.IsCustom == true
            ? existingStyle.Key
            : $"custom-{Guid.NewGuid():N}";

        // Thickness is clamped to at least 1, and fill opacity is forced to 0 when there is no
        // fill. The dash array is null, and the redaction settings are carried over from the style
        // being edited.
        return new AnnotationStyle(
            key,
            normalizedLabel,
            strokeColor,
            Math.Max(1d, strokeThickness),
            fillColor,
            fillColor.HasValue ? fillOpacity : 0d,
            null,
            strokeOpacity,
            family.Key,
            family.Label,
            CreateShortLabel(normalizedLabel),
            BuildDescription(family.Label, strokeColor, strokeThickness, strokeOpacity, fillColor),
            true,
            existingStyle?.RedactionEffectKind,
            existingStyle?.RedactionEffectStrength);
    }

    public string FormatHexColor(Color color)
    {
        // The alpha channel is dropped. For example, R 255, G 128, B 0 gives "#FF8000".
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    public bool TryParseHexColor(string? value, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The leading '#' is optional, but exactly six hex digits must follow. For example,
        // "#ff8000" parses to 0xFF8000, which gives R 255, G 128, B 0, while a three-digit "#f80"
        // is rejected.
        var normalized = value.Trim();
        if (normalized.StartsWith("#", StringComparison.Ordinal))
        {
            normalized = normalized[1..];
        }

        if (normalized.Length != 6 || !int.TryParse(
                normalized,
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var rgb))
        {
            return false;
        }

        // Color.FromRgb sets alpha to 255, so a parsed color is always fully opaque.
        color = Color.FromRgb(
            (byte)((rgb >> 16) & 0xFF),
            (byte)((rgb >> 8) & 0xFF),
            (byte)(rgb & 0xFF));
        return true;
    }

    internal string GetSettingsFilePath(string? settingsDirectory = null)
    {
        return Path.Combine(ResolveSettingsDirectory(settingsDirectory), SettingsFileName);
    }

    private static string ResolveSettingsDirectory(string? settingsDirectory)
    {
        // A non-blank directory is used as given; any other value falls back to the application
        // data folder.
        if (!string.IsNullOrWhiteSpace(settingsDirectory))
        {
            return settingsDirectory;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Dallario");
    }

    private AnnotationStyle? TryMapDtoToStyle(AnnotationStyleDto dto)
    {
        // An entry is dropped if its key, label, family key or family label is blank, or if its
        // stroke color is not valid hex.
        if (dto is null
            || string.IsNullOrWhiteSpace(dto.Key)
            || string.IsNullOrWhiteSpace(dto.Label)
            || string.IsNullOrWhiteSpace(dto.FamilyKey)
            || string.IsNullOrWhiteSpace(dto.FamilyLabel)
            || !TryParseHexColor(dto.StrokeColor, out var strokeColor))
        {
            return null;
        }

        Color? fillColor = null;
        if (!string.IsNullOrWhiteSpace(dto.FillColor))
        {
            // A fill color that is present but not valid rejects the whole entry instead of just
            // removing the fill.
            if (!TryParseHexColor(dto.FillColor, out var parsedFillColor))
            {
                return null;
            }

            fillColor = parsedFillColor;
        }

        // A missing StrokeOpacity deserializes to 0, so 0 or less is read as full opacity, 1.
        var strokeOpacity = dto.StrokeOpacity > 0d ? dto.StrokeOpacity : 1d;
        // A null or unrecognized name gives null, which means no redaction effect.
        var redactionEffectKind = TryParseRedactionEffectKind(dto.RedactionEffectKind);

        return new AnnotationStyle(
            dto.Key.Trim(),
            dto.Label.Trim(),
            strokeColor,
            Math.Max(1d, dto.StrokeThickness),
            fillColor,
            fillColor.HasValue ? dto.FillOpacity : 0d,
            dto.StrokeDashArray,
            strokeOpacity,
            dto.FamilyKey.Trim(),
            dto.FamilyLabel.Trim(),
            CreateShortLabel(dto.Label),
            BuildDescription(dto.FamilyLabel, strokeColor, dto.StrokeThickness, strokeOpacity, fillColor),
            true,
            redactionEffectKind,
            dto.RedactionEffectStrength);
    }

    private static string BuildDescription(
        string familyLabel,
        Color strokeColor,
        double strokeThickness,
        double strokeOpacity,
        Color? fillColor)
    {
        var fillDescription = fillColor.HasValue
            ? $" · fill #{fillColor.Value.R:X2}{fillColor.Value.G:X2}{fillColor.Value.B:X2}"
            : string.Empty;

        // For example, family "Arrow", stroke #FF0000, thickness 2.5, opacity 0.8 and no fill give
        // "Custom Arrow preset · #FF0000 · 2.5 px · 80% opacity".
        return $"Custom {familyLabel} preset · #{strokeColor.R:X2}{strokeColor.G:X2}{strokeColor.B:X2} · {strokeThickness:0.#} px · {Math.Round(strokeOpacity * 100d):0}% opacity{fillDescription}";
    }

    private static string CreateShortLabel(string label)
    {
        var trimmed = label.Trim();
        // Labels of up to 12 characters are kept as they are. Longer ones keep their first 11
        // characters, minus any trailing spaces, plus an ellipsis, so "Highlight yellow" becomes
        // "Highlight y…".
        return trimmed.Length <= 12
            ? trimmed
            : $"{trimmed[..11].TrimEnd()}…";
    }

    private static RedactionEffectKind? TryParseRedactionEffectKind(string? value)
    {
        return Enum.TryParse<RedactionEffectKind>(value, ignoreCase: true, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// A missing string property becomes an empty string, which TryMapDtoToStyle rejects for the
    /// required fields. A missing number becomes 0.
    /// </summary>
    private sealed class AnnotationStyleDto
    {
        public string Key { get; init; } = string.Empty;

        public string Label { get; init; } = string.Empty;

        public string FamilyKey { get; init; } = string.Empty;

        public string FamilyLabel { get; init; } = string.Empty;

        public string StrokeColor { get; init; } = string.Empty;

        public double StrokeThickness { get; init; }

        public double StrokeOpacity { get; init; }

        public string? FillColor { get; init; }

        public double FillOpacity { get; init; }

        public double[]? StrokeDashArray { get; init; }

        public string? RedactionEffectKind { get; init; }

        public int? RedactionEffectStrength { get; init; }
    }
}
