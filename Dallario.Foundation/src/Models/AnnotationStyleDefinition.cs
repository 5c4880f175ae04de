/*
 * Defines immutable, validated annotation styles and a style-family key type. The AnnotationStyle
 * constructor rejects blank keys or labels, non-positive stroke thickness and non-positive
 * redaction strength. It fills defaults for family, short label and description, and clamps both
 * opacities to 0..1. It also builds frozen WPF brushes and a frozen dash collection once, so
 * renderers can share them as they are. AnnotationStyleFamily bases equality and hashing only on
 * Key, compared case-insensitively, so hash-based collections treat "Redact" and "redact" as one
 * family.
 */
namespace Dallario.Models;

using System.Collections.ObjectModel;
using System.Windows.Media;

public sealed class AnnotationStyle
{
    public AnnotationStyle(
        string key,
        string label,
        Color strokeColor,
        double strokeThickness,
        Color? fillColor = null,
        double fillOpacity = 0,
        IReadOnlyList<double>? strokeDashArray = null,
        double strokeOpacity = 1,
        string? familyKey = null,
        string? familyLabel = null,
        string? shortLabel = null,
        string? description = null,
        bool isCustom = false,
        RedactionEffectKind? redactionEffectKind = null,
        int? redactionEffectStrength = null)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("A style key is required.", nameof(key));
        }

        if (string.IsNullOrWhiteSpace(label))
        {
            throw new ArgumentException("A style label is required.", nameof(label));
        }

        if (strokeThickness <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(strokeThickness), "Stroke thickness must be greater than zero.");
        }

        // The pattern only matches a value that is present, so null passes and means no strength
        // was given; 0 or -3 throws.
        if (redactionEffectStrength is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(redactionEffectStrength), "Redaction effect strength must be greater than zero.");
        }

        Key = key;
        Label = label;
        // Family key and label fall back to "general" and "General" and are trimmed, while Key and
        // Label themselves are stored as passed.
        FamilyKey = string.IsNullOrWhiteSpace(familyKey) ? "general" : familyKey.Trim();
        FamilyLabel = string.IsNullOrWhiteSpace(familyLabel) ? "General" : familyLabel.Trim();
        // ShortLabel and Description fall back to the untrimmed label.
        ShortLabel = string.IsNullOrWhiteSpace(shortLabel) ? label : shortLabel.Trim();
        Description = string.IsNullOrWhiteSpace(description) ? label : description.Trim();
        IsCustom = isCustom;
        RedactionEffectKind = redactionEffectKind;
        RedactionEffectStrength = redactionEffectStrength;
        StrokeColor = strokeColor;
        StrokeThickness = strokeThickness;
        // Clamping maps 1.5 to 1 and -0.2 to 0 rather than throwing.
        StrokeOpacity = ClampOpacity(strokeOpacity);
        FillColor = fillColor;
        FillOpacity = ClampOpacity(fillOpacity);
        // ToArray copies the caller's list, so later changes to it do not reach the style; null
        // and empty both become an empty array.
        StrokeDashArray = strokeDashArray is { Count: > 0 }
            ? new ReadOnlyCollection<double>(strokeDashArray.ToArray())
            : Array.Empty<double>();
        // Both branches return a frozen collection, so StrokeDashCollection is never null, only
        // empty when there are no dashes.
        StrokeDashCollection = StrokeDashArray.Count > 0
            ? Freeze(new DoubleCollection(StrokeDashArray))
            : Freeze(new DoubleCollection());
        StrokeBrush = CreateFrozenBrush(strokeColor, StrokeOpacity);
        // With no fill color FillBrush is null, whatever FillOpacity holds.
        FillBrush = fillColor is Color fill
            ? CreateFrozenBrush(fill, ClampOpacity(fillOpacity))
            : null;
    }

    public string Key { get; }

    public string Label { get; }

    public string FamilyKey { get; }

    public string FamilyLabel { get; }

    public string ShortLabel { get; }

    public string Description { get; }

    public bool IsCustom { get; }

    public RedactionEffectKind? RedactionEffectKind { get; }

    public int? RedactionEffectStrength { get; }

    public Color StrokeColor { get; }

    public double StrokeThickness { get; }

    public double StrokeOpacity { get; }

    public Color? FillColor { get; }

    public double FillOpacity { get; }

    public IReadOnlyList<double> StrokeDashArray { get; }

    public DoubleCollection StrokeDashCollection { get; }

    public SolidColorBrush StrokeBrush { get; }

    public SolidColorBrush? FillBrush { get; }

    /// <summary>
    /// A frozen brush can no longer be changed, which lets WPF share it across elements and
    /// threads.
    /// </summary>
    private static SolidColorBrush CreateFrozenBrush(Color color, double opacity)
    {
        var brush = new SolidColorBrush(color);
        brush.Opacity = ClampOpacity(opacity);
        brush.Freeze();
        return brush;
    }

    private static double ClampOpacity(double opacity)
    {
        return Math.Max(0, Math.Min(1, opacity));
    }

    private static DoubleCollection Freeze(DoubleCollection collection)
    {
        collection.Freeze();
        return collection;
    }
}

public sealed class AnnotationStyleFamily : IEquatable<AnnotationStyleFamily>
{
    public AnnotationStyleFamily(string key, string label)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("A family key is required.", nameof(key));
        }

        if (string.IsNullOrWhiteSpace(label))
        {
            throw new ArgumentException("A family label is required.", nameof(label));
        }

        Key = key;
        Label = label;
    }

    public string Key { get; }

    public string Label { get; }

    /// <summary>
    /// Label plays no part in equality, so two families with the same key but different labels
    /// compare equal.
    /// </summary>
    public bool Equals(AnnotationStyleFamily? other)
    {
        return other is not null && string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object? obj)
    {
        return obj is AnnotationStyleFamily family && Equals(family);
    }

    public override int GetHashCode()
    {
        return StringComparer.OrdinalIgnoreCase.GetHashCode(Key);
    }
}

public sealed record AnnotationVariantOption(string Key, string Label, string Description);
