/*
 * Square step badge annotation labelled with a number or a letter; the label, font size, inset and
 * brushes are all derived at construction, and FromPoints sizes a badge from a drag.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Dallario.Models;

public sealed class NumberedStepAnnotation : AnnotationElement
{
    public const double MinimumSize = 8d;

    public NumberedStepAnnotation(
        AnnotationStyle style,
        double left,
        double top,
        double size,
        int number,
        StepMarkerVariant variant = StepMarkerVariant.Number)
        : base(style)
    {
        if (size <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(size), "Size must be positive.");
        }

        if (number <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(number), "A numbered step must be positive.");
        }

        Left = left;
        Top = top;
        Size = size;
        Number = number;
        Variant = variant;
        // The letter variant turns the number into a column-style sequence: 1 is A, 26 is Z and 27
        // is AA.
        BadgeLabel = variant == StepMarkerVariant.Letter
            ? ConvertToLetterLabel(number)
            : number.ToString(CultureInfo.InvariantCulture);
        BadgeFillBrush = CreateBadgeFillBrush(style);
        LabelBrush = CreateLabelBrush(style);
    }

    public double Left { get; }

    public double Top { get; }

    public double Size { get; }

    public int Number { get; }

    public StepMarkerVariant Variant { get; }

    public string BadgeLabel { get; }

    /// <summary>
    /// Scales with the badge but stays readable: size 20 gives 8.4, raised to 10; size 100 gives
    /// 42, capped at 32.
    /// </summary>
    public double BadgeFontSize => Math.Clamp(Size * 0.42, 10d, 32d);

    public double BadgeInset => Math.Clamp(Size * 0.18, 4d, 9d);

    public SolidColorBrush BadgeFillBrush { get; }

    public SolidColorBrush LabelBrush { get; }

    public Rect Bounds => new(Left, Top, Size, Size);

    public static NumberedStepAnnotation FromPoints(
        AnnotationStyle style,
        Point start,
        Point end,
        int number,
        StepMarkerVariant variant = StepMarkerVariant.Number)
    {
        // The larger drag extent sets the side, so the badge stays square and is never smaller
        // than MinimumSize.
        var requestedSize = Math.Max(
            MinimumSize,
            Math.Max(Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y)));
        // Dragging left or up puts the square's far corner at the start point: start.X 50 with
        // side 20 gives left 30.
        var left = end.X >= start.X ? start.X : start.X - requestedSize;
        var top = end.Y >= start.Y ? start.Y : start.Y - requestedSize;

        return new NumberedStepAnnotation(style, left, top, requestedSize, number, variant);
    }

    private static string ConvertToLetterLabel(int number)
    {
        var label = string.Empty;
        var remaining = number;

        while (remaining > 0)
        {
            // Decrementing first makes the digits run 1 to 26 with no zero: 28 becomes 27,
            // remainder 1 gives B, quotient 1 gives A, so the label is AB.
            remaining--;
            label = $"{(char)('A' + (remaining % 26))}{label}";
            remaining /= 26;
        }

        return label;
    }

    private static SolidColorBrush CreateBadgeFillBrush(AnnotationStyle style)
    {
        var color = style.FillColor ?? style.StrokeColor;
        // An explicit fill keeps at least 0.7 opacity; with no fill the stroke color is used at
        // 0.96.
        var opacity = style.FillColor.HasValue ? Math.Max(0.7, style.FillOpacity) : 0.96;
        var brush = new SolidColorBrush(color) { Opacity = opacity };
        brush.Freeze();
        return brush;
    }

    private static SolidColorBrush CreateLabelBrush(AnnotationStyle style)
    {
        var color = style.FillColor ?? style.StrokeColor;
        // Weighted luminance runs from 0 to 255; colors at 160 or above get black text and darker
        // ones get white.
        var luminance = (color.R * 0.299) + (color.G * 0.587) + (color.B * 0.114);
        var labelBrush = new SolidColorBrush(luminance >= 160d ? Colors.Black : Colors.White);
        labelBrush.Freeze();
        return labelBrush;
    }
}
