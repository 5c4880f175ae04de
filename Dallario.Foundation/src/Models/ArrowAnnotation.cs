/*
 * Models an arrow from StartPoint to EndPoint. Length and Bounds are computed on each read. The
 * arrowhead is built and frozen once in the constructor, sized from the style's stroke thickness.
 */
namespace Dallario.Models;

using System.Windows;
using System.Windows.Media;

public sealed class ArrowAnnotation : AnnotationElement
{
    public ArrowAnnotation(AnnotationStyle style, Point startPoint, Point endPoint)
        : base(style)
    {
        StartPoint = startPoint;
        EndPoint = endPoint;

        var arrowHead = BuildArrowHeadPoints(style, startPoint, endPoint);
        arrowHead.Freeze();
        ArrowHeadPoints = arrowHead;
    }

    public Point StartPoint { get; }

    public Point EndPoint { get; }

    public double Length => (EndPoint - StartPoint).Length;

    public Rect Bounds =>
        new(
            Math.Min(StartPoint.X, EndPoint.X),
            Math.Min(StartPoint.Y, EndPoint.Y),
            Math.Abs(EndPoint.X - StartPoint.X),
            Math.Abs(EndPoint.Y - StartPoint.Y));

    public PointCollection ArrowHeadPoints { get; }

    private static PointCollection BuildArrowHeadPoints(AnnotationStyle style, Point startPoint, Point endPoint)
    {
        // The vector runs from the tip back toward the start, so the head's base lies behind the
        // tip along the shaft.
        var vector = startPoint - endPoint;
        // A zero-length arrow gets three copies of the end point, a head with no area, and never
        // reaches Normalize on a zero vector.
        if (vector.Length <= double.Epsilon)
        {
            return new PointCollection
            {
                endPoint,
                endPoint,
                endPoint
            };
        }

        vector.Normalize();

        var normal = new Vector(-vector.Y, vector.X);
        // Head size scales with thickness but has floors: thickness 2 gives length max(10, 10) =
        // 10 and half width max(6, 5.2) = 6; thickness 4 gives 16 and 8.4.
        var headLength = Math.Max(10, (style.StrokeThickness * 3) + 4);
        var headHalfWidth = Math.Max(6, (style.StrokeThickness * 1.6) + 2);

        var baseCenter = endPoint + (vector * headLength);
        var left = baseCenter + (normal * headHalfWidth);
        var right = baseCenter - (normal * headHalfWidth);

        // Points run from one base corner through the tip to the other, tracing the V of the head.
        return new PointCollection
        {
            left,
            endPoint,
            right
        };
    }
}
