/*
 * Holds an immutable box annotation as its top-left corner and size, and builds one from two drag
 * corners given in either order.
 */
using System.Windows;

namespace Dallario.Models;

/// <summary>
/// Box outline with an optional fill from the style; negative sizes are rejected, but zero width
/// or height is allowed.
/// </summary>
public sealed class RectangleAnnotation : AnnotationElement
{
    public RectangleAnnotation(AnnotationStyle style, double left, double top, double width, double height)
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

        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    public double Left { get; }

    public double Top { get; }

    public double Width { get; }

    public double Height { get; }

    /// <summary>
    /// Rebuilt from the stored values on each read.
    /// </summary>
    public Rect Bounds => new(Left, Top, Width, Height);

    public static RectangleAnnotation FromPoints(AnnotationStyle style, Point start, Point end)
    {
        // Taking the minimums and absolute differences normalises any drag direction, so the size
        // checks never fail here: start (50,80) and end (10,20) give left 10, top 20, width 40,
        // height 60.
        var left = Math.Min(start.X, end.X);
        var top = Math.Min(start.Y, end.Y);
        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);
        return new RectangleAnnotation(style, left, top, width, height);
    }
}
