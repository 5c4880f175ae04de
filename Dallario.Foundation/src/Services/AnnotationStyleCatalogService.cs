/*
 * Holds a fixed catalog of 24 built-in annotation styles, built once in the constructor, and
 * answers lookups over it or over a style list the caller supplies. GetAllStyles appends a
 * caller's custom styles after the built-ins. GetFamilies and GetStylesForFamily fall back to the
 * built-ins when passed null, so the same family queries work on the default catalog or on a
 * merged list. Family keys are compared without regard to case everywhere. The built-in entries
 * are listed so that each family's styles sit next to each other, and the catalog field is
 * assigned only in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Has no dependencies and builds its own copy of the style table in each instance, so instances do
/// not share the catalog object.
/// </summary>
public sealed class AnnotationStyleCatalogService
{
    /// <summary>
    /// Set once by the constructor to an array of 24 styles in nine families, in this order: ink,
    /// highlighter, fill, callout, text, glyph, magnify, spotlight, redaction. The methods that
    /// accept an optional style list fall back to it.
    /// </summary>
    private readonly IReadOnlyList<AnnotationStyle> _defaultStyles;

    /// <summary>
    /// Hands back the catalog instance itself rather than a new collection, so repeated calls
    /// return the same object.
    /// </summary>
    public IReadOnlyList<AnnotationStyle> GetDefaultStyles() => _defaultStyles;

    /// <summary>
    /// Merges the built-in catalog with a caller's list, keeping the built-ins first in their table
    /// order, followed by the kept custom entries in the caller's order.
    /// </summary>
    public IReadOnlyList<AnnotationStyle> GetAllStyles(IReadOnlyList<AnnotationStyle>? customStyles = null)
    {
        // Null or empty input returns the shared catalog instance without allocating. A non-empty
        // list always produces a new list, even when the filter below keeps none of its entries;
        // in that case the result holds the same 24 styles as the catalog.
        if (customStyles == null || customStyles.Count == 0)
        {
            return _defaultStyles;
        }

        // The capacity assumes every custom entry survives the filter; it is only a sizing hint,
        // so a smaller result just leaves unused slots.
        var allStyles = new List<AnnotationStyle>(_defaultStyles.Count + customStyles.Count);
        allStyles.AddRange(_defaultStyles);
        // Only entries flagged IsCustom are appended, and any others in the caller's list are
        // dropped. Keys are not de-duplicated, so a custom style that shares a key with a built-in
        // appears alongside it. Example: a list of three styles where two are custom yields 24 + 2
        // = 26 entries.
        allStyles.AddRange(customStyles.Where(style => style.IsCustom));
        return allStyles;
    }

    /// <summary>
    /// Derives the distinct families from a style list in order of first appearance. Only null
    /// falls back to the catalog; an empty list yields no families.
    /// </summary>
    public IReadOnlyList<AnnotationStyleFamily> GetFamilies(IReadOnlyList<AnnotationStyle>? styles = null)
    {
        var sourceStyles = styles ?? _defaultStyles;
        // This case-insensitive set tracks keys already seen, so "Ink" and "ink" count as one
        // family.
        var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var groupedFamilies = new List<AnnotationStyleFamily>();

        foreach (var style in sourceStyles)
        {
            // Add returns false for a key already present, so only the first style of each family
            // contributes its key and label. A later style with a different FamilyLabel for the
            // same key is ignored. On the built-in catalog this yields nine families, ink first
            // and redaction last.
            if (families.Add(style.FamilyKey))
            {
                groupedFamilies.Add(new AnnotationStyleFamily(style.FamilyKey, style.FamilyLabel));
            }
        }

        return groupedFamilies;
    }

    /// <summary>
    /// Filters a style list down to one family and keeps the list's order. Example: "INK" against
    /// the catalog returns blue-ink, red-markup and green-ink, because matching ignores case.
    /// </summary>
    public IReadOnlyList<AnnotationStyle> GetStylesForFamily(string familyKey, IReadOnlyList<AnnotationStyle>? styles = null)
    {
        // Null, empty or whitespace-only keys are rejected before any filtering, so a blank key
        // raises an error instead of returning an empty result.
        if (string.IsNullOrWhiteSpace(familyKey))
        {
            throw new ArgumentException("A family key is required.", nameof(familyKey));
        }

        // ToArray runs the filter immediately, so the result is a fixed array that later changes
        // to the caller's list do not alter. An unknown key or an empty list gives an empty array.
        return (styles ?? _defaultStyles)
            .Where(style => string.Equals(style.FamilyKey, familyKey, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// Builds the built-in table. Entries of a family are listed together, which fixes the family
    /// order GetFamilies reports and the per-family order GetStylesForFamily returns.
    /// </summary>
    public AnnotationStyleCatalogService()
    {
        // Each entry passes two leading strings, a stroke color and a stroke thickness, then
        // optional fill color and opacities, a family key and label, a short label and a
        // description. Entries that leave out fillColor, fillOpacity or strokeOpacity take
        // whatever defaults AnnotationStyle declares. Only the red dashed callout passes a dash
        // pattern, and only the four redaction entries set an effect kind (Pixelate or Blur) and a
        // strength. Highlighters use a stroke thickness of 12; every other entry uses 2 to 4.
        _defaultStyles = new[]
        {
            new AnnotationStyle(
                "blue-ink",
                "Blue Ink",
                System.Windows.Media.Color.FromRgb(0, 103, 192),
                strokeThickness: 4,
                fillColor: null,
                fillOpacity: 0,
                familyKey: "ink",
                familyLabel: "Ink",
                shortLabel: "Blue",
                description: "Solid blue markup for precise pen or box outlines."),
            new AnnotationStyle(
                "red-markup",
                "Red Markup",
                System.Windows.Media.Color.FromRgb(209, 52, 56),
                strokeThickness: 4,
                fillColor: null,
                fillOpacity: 0,
                familyKey: "ink",
                familyLabel: "Ink",
                shortLabel: "Red",
                description: "Solid red markup for strong emphasis."),
            new AnnotationStyle(
                "green-ink",
                "Green Ink",
                System.Windows.Media.Color.FromRgb(11, 132, 88),
                strokeThickness: 4,
                fillColor: null,
                fillOpacity: 0,
                familyKey: "ink",
                familyLabel: "Ink",
                shortLabel: "Green",
                description: "Solid green markup for secondary highlights and approvals."),
            new AnnotationStyle(
                "yellow-highlighter",
                "Yellow Highlighter",
                System.Windows.Media.Color.FromRgb(255, 200, 61),
                strokeThickness: 12,
                fillColor: System.Windows.Media.Color.FromRgb(255, 200, 61),
                fillOpacity: 0.24,
                strokeOpacity: 0.42,
                familyKey: "highlighter",
                familyLabel: "Highlighter",
                shortLabel: "Yellow",
                description: "Wide translucent highlight for pen strokes and soft emphasis boxes."),
            new AnnotationStyle(
                "mint-highlighter",
                "Mint Highlighter",
                System.Windows.Media.Color.FromRgb(60, 212, 150),
                strokeThickness: 12,
                fillColor: System.Windows.Media.Color.FromRgb(60, 212, 150),
                fillOpacity: 0.22,
                strokeOpacity: 0.38,
                familyKey: "highlighter",
                familyLabel: "Highlighter",
                shortLabel: "Mint",
                description: "Wide translucent highlight with a cooler accent tone."),
            new AnnotationStyle(
                "gold-fill",
                "Gold Fill",
                System.Windows.Media.Color.FromRgb(216, 159, 17),
                strokeThickness: 2,
                fillColor: System.Windows.Media.Color.FromRgb(255, 200, 61),
                fillOpacity: 0.36,
                strokeOpacity: 0.62,
                familyKey: "fill",
                familyLabel: "Fill",
                shortLabel: "Gold",
                description: "Warm translucent region fill for strong screenshot emphasis."),
            new AnnotationStyle(
                "mint-fill",
                "Mint Fill",
                System.Windows.Media.Color.FromRgb(11, 132, 88),
                strokeThickness: 2,
                fillColor: System.Windows.Media.Color.FromRgb(60, 212, 150),
                fillOpacity: 0.32,
                strokeOpacity: 0.58,
                familyKey: "fill",
                familyLabel: "Fill",
                shortLabel: "Mint",
                description: "Cool translucent region fill for approvals and calm emphasis."),
            new AnnotationStyle(
                "blue-fill",
                "Blue Fill",
                System.Windows.Media.Color.FromRgb(0, 103, 192),
                strokeThickness: 2,
                fillColor: System.Windows.Media.Color.FromRgb(82, 169, 255),
                fillOpacity: 0.30,
                strokeOpacity: 0.56,
                familyKey: "fill",
                familyLabel: "Fill",
                shortLabel: "Blue",
                description: "Balanced translucent region fill for focus states and guidance."),
            new AnnotationStyle(
                "gold-callout",
                "Gold Callout",
                System.Windows.Media.Color.FromRgb(152, 111, 11),
                strokeThickness: 4,
                fillColor: System.Windows.Media.Color.FromRgb(255, 244, 206),
                fillOpacity: 0.18,
                strokeOpacity: 1,
                familyKey: "callout",
                familyLabel: "Callout",
                shortLabel: "Gold Fill",
                description: "Filled callout box for notes, warnings, or grouped focus areas."),
            new AnnotationStyle(
                "blue-focus-box",
                "Blue Focus Box",
                System.Windows.Media.Color.FromRgb(0, 103, 192),
                strokeThickness: 3,
                fillColor: System.Windows.Media.Color.FromRgb(199, 224, 244),
                fillOpacity: 0.14,
                strokeOpacity: 1,
                familyKey: "callout",
                familyLabel: "Callout",
                shortLabel: "Focus",
                description: "Clean focus box for guiding the eye without heavy contrast."),
            new AnnotationStyle(
                "red-dashed-callout",
                "Red Dashed Callout",
                System.Windows.Media.Color.FromRgb(209, 52, 56),
                strokeThickness: 3,
                strokeDashArray: new[] { 8d, 5d },
                familyKey: "callout",
                familyLabel: "Callout",
                shortLabel: "Dash Red",
                description: "Dashed callout outline for boxes or directional pen markup."),
            new AnnotationStyle(
                "charcoal-text",
                "Charcoal Text",
                System.Windows.Media.Color.FromRgb(34, 34, 34),
                strokeThickness: 3,
                familyKey: "text",
                familyLabel: "Text",
                shortLabel: "Charcoal",
                description: "Plain text label for field names, short notes, and direct screen labeling."),
            new AnnotationStyle(
                "blue-text",
                "Blue Text",
                System.Windows.Media.Color.FromRgb(0, 103, 192),
                strokeThickness: 3,
                familyKey: "text",
                familyLabel: "Text",
                shortLabel: "Blue",
                description: "Accent plain text label for guidance, labels, and quick callouts without a bubble."),
            new AnnotationStyle(
                "gold-glyph",
                "Gold Glyph",
                System.Windows.Media.Color.FromRgb(216, 159, 17),
                strokeThickness: 2,
                familyKey: "glyph",
                familyLabel: "Glyph",
                shortLabel: "Gold",
                description: "Warm emoji/glyph stamp for approvals, attention cues, and visual shorthand."),
            new AnnotationStyle(
                "blue-glyph",
                "Blue Glyph",
                System.Windows.Media.Color.FromRgb(0, 103, 192),
                strokeThickness: 2,
                familyKey: "glyph",
                familyLabel: "Glyph",
                shortLabel: "Blue",
                description: "Cool emoji/glyph stamp for neutral hints, focus, and guidance."),
            new AnnotationStyle(
                "blue-magnify",
                "Blue Magnify",
                System.Windows.Media.Color.FromRgb(0, 103, 192),
                strokeThickness: 2.5,
                fillColor: System.Windows.Media.Color.FromRgb(255, 255, 255),
                fillOpacity: 0.96,
                familyKey: "magnify",
                familyLabel: "Magnify",
                shortLabel: "Blue",
                description: "Magnified inset with a cool accent frame for screenshot detail callouts."),
            new AnnotationStyle(
                "gold-magnify",
                "Gold Magnify",
                System.Windows.Media.Color.FromRgb(216, 159, 17),
                strokeThickness: 2.5,
                fillColor: System.Windows.Media.Color.FromRgb(255, 252, 240),
                fillOpacity: 0.98,
                familyKey: "magnify",
                familyLabel: "Magnify",
                shortLabel: "Gold",
                description: "Magnified inset with a warm frame for guided walkthrough emphasis."),
            new AnnotationStyle(
                "blue-spotlight",
                "Blue Spotlight",
                System.Windows.Media.Color.FromRgb(0, 103, 192),
                strokeThickness: 2.5,
                fillColor: System.Windows.Media.Color.FromRgb(15, 23, 38),
                fillOpacity: 0.58,
                familyKey: "spotlight",
                familyLabel: "Spotlight",
                shortLabel: "Blue",
                description: "Dim the surrounding area while keeping a cool accented focus window clear."),
            new AnnotationStyle(
                "white-spotlight",
                "White Spotlight",
                System.Windows.Media.Color.FromRgb(248, 250, 252),
                strokeThickness: 2.5,
                fillColor: System.Windows.Media.Color.FromRgb(0, 0, 0),
                fillOpacity: 0.62,
                familyKey: "spotlight",
                familyLabel: "Spotlight",
                shortLabel: "White",
                description: "Dim the surrounding area strongly while framing the focus window with a neutral border."),
            new AnnotationStyle(
                "gold-spotlight",
                "Gold Spotlight",
                System.Windows.Media.Color.FromRgb(216, 159, 17),
                strokeThickness: 2.5,
                fillColor: System.Windows.Media.Color.FromRgb(28, 20, 0),
                fillOpacity: 0.6,
                familyKey: "spotlight",
                familyLabel: "Spotlight",
                shortLabel: "Gold",
                description: "Warm spotlight treatment for guided support and walkthrough emphasis."),
            new AnnotationStyle(
                "black-pixelate-redaction",
                "Black Pixelate",
                System.Windows.Media.Color.FromRgb(26, 26, 26),
                strokeThickness: 2,
                fillColor: System.Windows.Media.Color.FromRgb(0, 0, 0),
                fillOpacity: 0.12,
                familyKey: "redaction",
                familyLabel: "Redaction",
                shortLabel: "Blk Pixel",
                description: "Pixelate-style redaction with a strong dark frame for sensitive areas.",
                redactionEffectKind: RedactionEffectKind.Pixelate,
                redactionEffectStrength: 10),
            new AnnotationStyle(
                "gray-pixelate-redaction",
                "Gray Pixelate",
                System.Windows.Media.Color.FromRgb(82, 82, 82),
                strokeThickness: 2,
                fillColor: System.Windows.Media.Color.FromRgb(44, 44, 44),
                fillOpacity: 0.08,
                familyKey: "redaction",
                familyLabel: "Redaction",
                shortLabel: "Gry Pixel",
                description: "Pixelate-style redaction with a softer neutral frame.",
                redactionEffectKind: RedactionEffectKind.Pixelate,
                redactionEffectStrength: 12),
            new AnnotationStyle(
                "black-blur-redaction",
                "Black Blur",
                System.Windows.Media.Color.FromRgb(26, 26, 26),
                strokeThickness: 2,
                fillColor: System.Windows.Media.Color.FromRgb(0, 0, 0),
                fillOpacity: 0.10,
                familyKey: "redaction",
                familyLabel: "Redaction",
                shortLabel: "Blk Blur",
                description: "Soft blur redaction with a strong dark frame for sensitive areas.",
                redactionEffectKind: RedactionEffectKind.Blur,
                redactionEffectStrength: 6),
            new AnnotationStyle(
                "gray-blur-redaction",
                "Gray Blur",
                System.Windows.Media.Color.FromRgb(82, 82, 82),
                strokeThickness: 2,
                fillColor: System.Windows.Media.Color.FromRgb(44, 44, 44),
                fillOpacity: 0.06,
                familyKey: "redaction",
                familyLabel: "Redaction",
                shortLabel: "Gry Blur",
                description: "Soft blur redaction with a calmer neutral frame.",
                redactionEffectKind: RedactionEffectKind.Blur,
                redactionEffectStrength: 8)
        };
    }
}
