using System.Windows;
using System.Windows.Media;

namespace Dallario.Models;

/// <summary>
/// Represents a compact glyph stamp anchored to the captured image, including its curated rendering font family.
/// </summary>
public sealed class GlyphStampAnnotation : AnnotationElement
{
    /// <summary>
    /// Initializes a new glyph stamp annotation.
    /// </summary>
    /// <param name="style">The annotation style snapshot.</param>
    /// <param name="left">The left bound.</param>
    /// <param name="top">The top bound.</param>
    /// <param name="width">The stamp width.</param>
    /// <param name="height">The stamp height.</param>
    /// <param name="glyphKey">The catalog key used to resolve the visible glyph.</param>
    /// <param name="glyph">The restored glyph value used as a fallback when the key is missing or unknown.</param>
    /// <param name="fontFamilyName">The preferred font family used when rendering the glyph.</param>
    public GlyphStampAnnotation(
        AnnotationStyle style,
        double left,
        double top,
        double width,
        double height,
        string glyphKey,
        string glyph,
        string? fontFamilyName = null)
        : base(style)
    {
        // Zero size is allowed here, unlike the flood fill, so a click without a drag still yields
        // a stamp; FontSize then falls back to its 18 minimum.
        if (width < 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Width cannot be negative.");
        }

        if (height < 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(height), "Height cannot be negative.");
        }

        // Resolving here means a known key always restores the catalog glyph, while an unknown key
        // keeps the saved glyph as a custom definition.
        var definition = GlyphStampCatalog.ResolveDefinition(glyphKey, glyph);
        Left = left;
        Top = top;
        Width = width;
        Height = height;
        GlyphKey = definition.Key;
        Glyph = definition.Glyph;
        // The resolved installed name is stored, not the requested one, so a family missing on
        // this machine is saved as the fallback family.
        FontFamilyName = GlyphStampCatalog.ResolveFontFamilyName(fontFamilyName);
        RenderFontFamily = GlyphStampCatalog.ResolveFontFamily(FontFamilyName);
    }

    /// <summary>
    /// Gets the left bound.
    /// </summary>
    public double Left { get; }

    /// <summary>
    /// Gets the top bound.
    /// </summary>
    public double Top { get; }

    /// <summary>
    /// Gets the stamp width.
    /// </summary>
    public double Width { get; }

    /// <summary>
    /// Gets the stamp height.
    /// </summary>
    public double Height { get; }

    /// <summary>
    /// Gets the stable catalog key for the stamp.
    /// </summary>
    public string GlyphKey { get; }

    /// <summary>
    /// Gets the visible glyph.
    /// </summary>
    public string Glyph { get; }

    /// <summary>
    /// Gets the font family name used when rendering and persisting the stamp.
    /// </summary>
    public string FontFamilyName { get; }

    /// <summary>
    /// Gets the resolved rendering font family.
    /// </summary>
    public FontFamily RenderFontFamily { get; }

    /// <summary>
    /// Gets the bounding rectangle for the stamp.
    /// </summary>
    public Rect Bounds => new(Left, Top, Width, Height);

    /// <summary>
    /// Gets the rendered font size for the stamp.
    /// </summary>
    public double FontSize => Math.Clamp(Math.Min(Width, Height) * 0.82d, 18d, 144d);

    /// <summary>
    /// Creates a glyph stamp from the supplied drag points.
    /// </summary>
    /// <param name="style">The annotation style snapshot.</param>
    /// <param name="start">The drag start point.</param>
    /// <param name="end">The drag end point.</param>
    /// <param name="definition">The selected glyph definition.</param>
    /// <returns>The created glyph stamp.</returns>
    public static GlyphStampAnnotation FromPoints(
        AnnotationStyle style,
        Point start,
        Point end,
        GlyphStampDefinition definition)
    {
        // Normalizes a drag in any direction to a positive rectangle, so the constructor's
        // non-negative size checks always pass.
        var left = Math.Min(start.X, end.X);
        var top = Math.Min(start.Y, end.Y);
        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);

        return new GlyphStampAnnotation(style, left, top, width, height, definition.Key, definition.Glyph, null);
    }
}
