/*
 * Models a text callout inside a rectangle, drawn either as a rounded box or as a flag with a
 * pointer on its left edge. The constructor rejects negative sizes, defaults blank text to "Note"
 * and builds a frozen outline once. The text-layout properties inset the text inside the body and
 * shift it past the pointer for PointerFlag. FromPoints turns two drag corners into the rectangle
 * in any drag direction.
 */
namespace Dallario.Models;

using System.Windows;
using System.Windows.Media;

public sealed class CalloutAnnotation : AnnotationElement
{
    public CalloutAnnotation(
        AnnotationStyle style,
        double left,
        double top,
        double width,
        double height,
        string text,
        CalloutVariant variant = CalloutVariant.Box)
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
        // Blank or whitespace text becomes "Note"; other text is trimmed.
        Text = string.IsNullOrWhiteSpace(text) ? "Note" : text.Trim();
        Variant = variant;
        OutlineGeometry = CreateOutlineGeometry(left, top, width, height, variant);
    }

    public double Left { get; }

    public double Top { get; }

    public double Width { get; }

    public double Height { get; }

    public string Text { get; }

    public CalloutVariant Variant { get; }

    public Geometry OutlineGeometry { get; }

    /// <summary>
    /// A box insets text by 7; a flag insets it past the pointer plus 6.
    /// </summary>
    public double TextLeft => Variant == CalloutVariant.PointerFlag
        ? Left + PointerWidth + 6
        : Left + 7;

    public double TextTop => Top + 6;

    /// <summary>
    /// Width 100 gives 86 for a box; for a flag the pointer is clamp(16, 12, 24) = 16, giving 100 -
    /// 30 = 70. The floor of 1 keeps small callouts from getting a non-positive width.
    /// </summary>
    public double TextWidth => Math.Max(1, Width - (Variant == CalloutVariant.PointerFlag ? PointerWidth + 14 : 14));

    public double TextHeight => Math.Max(1, Height - 12);

    public Rect Bounds => new(Left, Top, Width, Height);

    public static CalloutAnnotation FromPoints(
        AnnotationStyle style,
        Point start,
        Point end,
        string text,
        CalloutVariant variant = CalloutVariant.Box)
    {
        // Dragging from (50,80) to (10,20) yields left 10, top 20, width 40, height 60, the same
        // as dragging the other way.
        var left = Math.Min(start.X, end.X);
        var top = Math.Min(start.Y, end.Y);
        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);
        return new CalloutAnnotation(style, left, top, width, height, text, variant);
    }

    /// <summary>
    /// Uses the same formula as pointerWidth in CreateOutlineGeometry; both must stay equal so the
    /// text starts clear of the drawn pointer.
    /// </summary>
    private double PointerWidth => Math.Clamp(Width * 0.16, 12, 24);

    private double PointerHalfHeight => Math.Clamp(Height * 0.18, 6, 16);

    private static Geometry CreateOutlineGeometry(double left, double top, double width, double height, CalloutVariant variant)
    {
        // A zero-width or zero-height callout has no outline; Text and Bounds still exist.
        if (width <= 0 || height <= 0)
        {
            return Geometry.Empty;
        }

        // Every variant other than Box gets the flag outline below.
        if (variant == CalloutVariant.Box)
        {
            var rect = new RectangleGeometry(new Rect(left, top, width, height), radiusX: 4, radiusY: 4);
            rect.Freeze();
            return rect;
        }

        var pointerWidth = Math.Clamp(width * 0.16, 12, 24);
        var pointerHalfHeight = Math.Clamp(height * 0.18, 6, 16);
        var midY = top + (height / 2);
        var rightX = left + width;
        var bottomY = top + height;
        var bodyLeft = left + pointerWidth;

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The figure starts at the body's top-left, runs clockwise around the right side to
            // the body's bottom-left, then out to the pointer tip at (left, midY) and back in;
            // isClosed adds the last edge to the start.
            context.BeginFigure(new Point(bodyLeft, top), isFilled: true, isClosed: true);
            context.LineTo(new Point(rightX, top), isStroked: true, isSmoothJoin: true);
            context.LineTo(new Point(rightX, bottomY), isStroked: true, isSmoothJoin: true);
            context.LineTo(new Point(bodyLeft, bottomY), isStroked: true, isSmoothJoin: true);
            context.LineTo(new Point(bodyLeft, midY + pointerHalfHeight), isStroked: true, isSmoothJoin: true);
            context.LineTo(new Point(left, midY), isStroked: true, isSmoothJoin: true);
            context.LineTo(new Point(bodyLeft, midY - pointerHalfHeight), isStroked: true, isSmoothJoin: true);
        }

        geometry.Freeze();
        return geometry;
    }
}
