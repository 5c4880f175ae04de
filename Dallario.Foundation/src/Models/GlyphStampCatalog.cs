using System.Windows.Media;

namespace Dallario.Models;

/// <summary>
/// Represents one curated glyph variant available for a glyph annotation.
/// </summary>
/// <param name="Key">The stable key persisted with the annotation.</param>
/// <param name="Label">The user-facing label.</param>
/// <param name="Glyph">The rendered glyph value.</param>
/// <param name="Description">The helper copy shown beside the label.</param>
public sealed record GlyphStampDefinition(
    string Key,
    string Label,
    string Glyph,
    string Description);

/// <summary>
/// Provides the curated, stable glyph-stamp catalog exposed by the Dallario annotation UI.
/// </summary>
public static class GlyphStampCatalog
{
    /// <summary>
    /// The installed Windows font family preferred for glyph stamp rendering.
    /// </summary>
    public const string AuthoritativeFontFamilyName = "Segoe UI Emoji";

    /// <summary>
    /// Order is priority: the first installed family wins.
    /// </summary>
    private static readonly string[] PreferredFontFamilyNames = ["Segoe UI Emoji", "Segoe UI Symbol", "Segoe UI"];
    /// <summary>
    /// The font registry is scanned only once, on first use, and the result is cached for the
    /// process.
    /// </summary>
    private static readonly Lazy<string> ResolvedFontFamilyName = new(ResolveFontFamilyNameCore);

    /// <summary>
    /// Gets the curated stamp inventory.
    /// </summary>
    public static IReadOnlyList<GlyphStampDefinition> Definitions { get; } =
    [
        new GlyphStampDefinition("check", "✅ Check", "✅", "Positive confirmation stamp for completed or approved regions."),
        new GlyphStampDefinition("warning", "⚠\uFE0F Warning", "⚠\uFE0F", "Warning stamp for risky or attention-worthy regions."),
        new GlyphStampDefinition("cross", "❌ Block", "❌", "Blocking or incorrect-state stamp for rejected regions."),
        new GlyphStampDefinition("info", "ℹ\uFE0F Info", "ℹ\uFE0F", "Informational stamp for neutral supporting context."),
        new GlyphStampDefinition("idea", "💡 Idea", "💡", "Hint or improvement stamp for explanatory markup."),
        new GlyphStampDefinition("search", "🔍 Focus", "🔍", "Search or inspection stamp for detail-driven review."),
        new GlyphStampDefinition("pin", "📌 Pin", "📌", "Pinned-reference stamp for anchored callouts."),
        new GlyphStampDefinition("star", "⭐ Highlight", "⭐", "Highlight stamp for especially important regions.")
    ];

    /// <summary>
    /// Gets the definition used when no specific key has been selected.
    /// </summary>
    public static GlyphStampDefinition DefaultDefinition => Definitions[0];

    /// <summary>
    /// Resolves a glyph definition from the supplied key, returning the default definition when unknown.
    /// </summary>
    /// <param name="key">The persisted glyph key.</param>
    /// <param name="glyph">An optional restored glyph value.</param>
    /// <returns>The resolved glyph definition.</returns>
    public static GlyphStampDefinition ResolveDefinition(string? key, string? glyph = null)
    {
        if (!string.IsNullOrWhiteSpace(key))
        {
            // Key matching ignores case, and the matched catalog entry is returned with its own
            // key spelling.
            var match = Definitions.FirstOrDefault(definition =>
                string.Equals(definition.Key, key, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match;
            }
        }

        if (!string.IsNullOrWhiteSpace(glyph))
        {
            // An unknown key with a saved glyph keeps its trimmed key, or "custom" when the key is
            // null; a whitespace-only key is trimmed to empty rather than replaced.
            return new GlyphStampDefinition(key?.Trim() ?? "custom", "Custom Glyph", glyph.Trim(), "Restored glyph stamp that is no longer part of the curated catalog.");
        }

        return DefaultDefinition;
    }

    /// <summary>
    /// Creates tray-menu view options from the curated catalog.
    /// </summary>
    /// <returns>The immutable glyph variant options.</returns>
    public static IReadOnlyList<AnnotationVariantOption> CreateVariantOptions()
    {
        return Definitions
            .Select(definition => new AnnotationVariantOption(
                definition.Key,
                definition.Label,
                definition.Description))
            .ToArray();
    }

    /// <summary>
    /// Resolves the preferred installed font family used for glyph stamps and restores legacy payloads that predate
    /// persisted font-family fields.
    /// </summary>
    /// <param name="requestedFamilyName">An optional restored family name.</param>
    /// <returns>The resolved installed family name.</returns>
    public static string ResolveFontFamilyName(string? requestedFamilyName = null)
    {
        // A requested family that is not installed is ignored rather than kept, so rendering
        // always uses an installed family.
        return !string.IsNullOrWhiteSpace(requestedFamilyName) && IsInstalledFontFamily(requestedFamilyName)
            ? requestedFamilyName.Trim()
            : ResolvedFontFamilyName.Value;
    }

    /// <summary>
    /// Creates the WPF font family used to render glyph stamps on the canvas.
    /// </summary>
    /// <param name="requestedFamilyName">An optional restored family name.</param>
    /// <returns>The resolved rendering family.</returns>
    public static FontFamily ResolveFontFamily(string? requestedFamilyName = null)
    {
        return new FontFamily(ResolveFontFamilyName(requestedFamilyName));
    }

    /// <summary>
    /// Resolves the first installed font family from the preferred list using the WPF font registry.
    /// </summary>
    private static string ResolveFontFamilyNameCore()
    {
        foreach (var familyName in PreferredFontFamilyNames)
        {
            if (IsInstalledFontFamily(familyName))
            {
                return familyName;
            }
        }

        // Returned even when no preferred family is found, so the name is never empty.
        return "Segoe UI";
    }

    private static bool IsInstalledFontFamily(string fontFamilyName)
    {
        // Matches either any localized family name or the family Source, both ignoring case.
        return System.Windows.Media.Fonts.SystemFontFamilies.Any(fontFamily =>
            fontFamily.FamilyNames.Values.Any(name => string.Equals(name, fontFamilyName, StringComparison.OrdinalIgnoreCase)) ||
            string.Equals(fontFamily.Source, fontFamilyName, StringComparison.OrdinalIgnoreCase));
    }
}
