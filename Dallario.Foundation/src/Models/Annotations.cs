/*
 * Defines two immutable annotation shapes, a freehand stroke and a text box, each passing its
 * style to the AnnotationElement base and checking its geometry in the constructor.
 */
using System.Windows;
using System.Windows.Media;

namespace Dallario.Models;

public sealed class StrokeAnnotation : AnnotationElement
{
    public StrokeAnnotation(AnnotationStyle style, IEnumerable<Point> points)
        : base(style)
    {
        ArgumentNullException.ThrowIfNull(points);

        var pointCollection = new PointCollection(points);
        if (pointCollection.Count == 0)
        {
            throw new ArgumentException("At least one point is required for a stroke annotation.", nameof(points));
        }

        // A single click yields one point; duplicating it, e.g. (5,5) becoming (5,5),(5,5), gives
        // every stroke at least two points.
        if (pointCollection.Count == 1)
        {
            pointCollection.Add(pointCollection[0]);
        }

        // Freezing makes the points read-only, so the stroke cannot change after construction.
        pointCollection.Freeze();
        Points = pointCollection;
    }

    public PointCollection Points { get; }

    public int PointCount => Points.Count;
}

public sealed class TextAnnotation : AnnotationElement
{
    public TextAnnotation(AnnotationStyle style, double left, double top, double width, double height, string text)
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
        Text = string.IsNullOrWhiteSpace(text) ? "Text" : text.Trim();
    }

    public double Left { get; }
    public double Top { get; }
    public double Width { get; }
    public double Height { get; }
    public string Text { get; }
    /// <summary>
    /// Font size follows box height: 50 gives 21, while 20 (8.4) rises to 14 and 100 (42) falls to
    /// 34.
    /// </summary>
    public double FontSize => Math.Clamp(Height * 0.42, 14, 34);

    public Rect Bounds => new(Left, Top, Width, Height);

    /// <summary>
    /// Accepts corners dragged in any direction: start (30,40) and end (10,10) give left 10, top
    /// 10, width 20, height 30, so the size checks never fail here.
    /// </summary>
    public static TextAnnotation FromPoints(AnnotationStyle style, Point start, Point end, string text)
    {
        var left = Math.Min(start.X, end.X);
        var top = Math.Min(start.Y, end.Y);
        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);
        return new TextAnnotation(style, left, top, width, height, text);
    }
}
