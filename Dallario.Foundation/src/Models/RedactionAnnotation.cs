using System.Windows;

namespace Dallario.Models;

/// <summary>
/// Box whose inside is pixelated or blurred from the original pixels, as the style's
/// RedactionEffectKind says. PixelBlockSize is the pixelate block edge in image pixels. Negative
/// sizes are rejected, but zero width or height is allowed.
/// </summary>
public sealed class RedactionAnnotation : AnnotationElement
{
    public RedactionAnnotation(AnnotationStyle style, double left, double top, double width, double height, int pixelBlockSize)
        : base(style)
    {
        if (width < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Width cannot be negative.");
        }

        if (height < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height), "Height cannot be negative.");
        }

        if (pixelBlockSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelBlockSize), "Pixel block size must be greater than zero.");
        }

        Left = left;
        Top = top;
        Width = width;
        Height = height;
        PixelBlockSize = pixelBlockSize;
    }

    public double Left { get; }

    public double Top { get; }

    public double Width { get; }

    public double Height { get; }

    public int PixelBlockSize { get; }

    public Rect Bounds => new(Left, Top, Width, Height);

    /// <summary>
    /// Normalises a drag in any direction to a top-left origin with non-negative size.
    /// </summary>
    public static RedactionAnnotation FromPoints(AnnotationStyle style, Point start, Point end, int pixelBlockSize)
    {
        var left = Math.Min(start.X, end.X);
        var top = Math.Min(start.Y, end.Y);
        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);
        return new RedactionAnnotation(style, left, top, width, height, pixelBlockSize);
    }
}
