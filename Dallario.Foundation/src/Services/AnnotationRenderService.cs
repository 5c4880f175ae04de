/*
 * Flattens annotations onto a bitmap. The source image and then each entry are drawn in sequence
 * order into a DrawingVisual, with each entry's opacity applied. The result is rasterized into a
 * frozen Pbgra32 RenderTargetBitmap at the source's pixel size and DPI. The element overload wraps
 * each annotation at full opacity and forwards to the entry overload. DrawAnnotation dispatches by
 * runtime type to per-kind helpers. Magnify and redaction hand pixel work to two helper services
 * held as fields, and all text goes through shared FormattedText builders. Most helpers skip
 * degenerate input (non-positive size, fewer than two points, near-zero length) instead of
 * throwing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dallario.Models;
using WpfInk = System.Windows.Ink;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;

namespace Dallario.Services;

public sealed class AnnotationRenderService
{
    /// <summary>
    /// These services are created once per renderer and used only by DrawRedaction and DrawMagnify
    /// to build preview bitmaps from the source pixels.
    /// </summary>
    private readonly RedactionEffectService _redactionEffectService = new();
    private readonly MagnifyPreviewService _magnifyPreviewService = new();

    public BitmapSource Flatten(
        BitmapSource sourceImage,
        IEnumerable<AnnotationElement> annotations)
    {
        ArgumentNullException.ThrowIfNull(sourceImage);
        ArgumentNullException.ThrowIfNull(annotations);

        // A read-only collection is used as is, and any other sequence is copied once before
        // projection.
        IEnumerable<AnnotationElement> materializedAnnotations =
            annotations as IReadOnlyCollection<AnnotationElement> ?? annotations.ToArray();

        // Each plain annotation becomes an entry with opacity 1, so both overloads share one
        // rendering path.
        AnnotationRenderEntry[] entries = materializedAnnotations
            .Select(annotation => new AnnotationRenderEntry(annotation, 1d))
            .ToArray();

        return Flatten(sourceImage, entries);
    }

    public BitmapSource Flatten(
        BitmapSource sourceImage,
        IEnumerable<AnnotationRenderEntry> annotations)
    {
        ArgumentNullException.ThrowIfNull(sourceImage);
        ArgumentNullException.ThrowIfNull(annotations);

        // The sequence is materialized because Count is read before the foreach enumerates it
        // again, and a lazy sequence would otherwise run twice.
        IReadOnlyCollection<AnnotationRenderEntry> materializedAnnotations =
            annotations as IReadOnlyCollection<AnnotationRenderEntry> ?? annotations.ToArray();

        // With nothing to draw, the same source instance is returned rather than a new frozen
        // RenderTargetBitmap. This check runs before the dimension check, so an empty list never
        // throws for a bad image.
        if (materializedAnnotations.Count == 0)
        {
            return sourceImage;
        }

        int pixelWidth = sourceImage.PixelWidth;
        int pixelHeight = sourceImage.PixelHeight;

        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            throw new InvalidOperationException("The source image has invalid dimensions.");
        }

        // A DPI of zero or less falls back to 96.
        double dpiX = sourceImage.DpiX > 0 ? sourceImage.DpiX : 96;
        double dpiY = sourceImage.DpiY > 0 ? sourceImage.DpiY : 96;

        // The drawing surface is in device-independent units. For example, 1920 pixels at 144 DPI
        // gives 1920 * 96 / 144 = 1280 units, and a 144 DPI target maps those 1280 units back onto
        // exactly 1920 pixels.
        double surfaceWidth = sourceImage.Width > 0
            ? sourceImage.Width
            : pixelWidth * 96d / dpiX;

        double surfaceHeight = sourceImage.Height > 0
            ? sourceImage.Height
            : pixelHeight * 96d / dpiY;

        var visual = new DrawingVisual();

        using (DrawingContext context = visual.RenderOpen())
        {
            // The source is painted first, so every annotation layers over it and later entries
            // cover earlier ones.
            context.DrawImage(sourceImage, new Rect(0, 0, surfaceWidth, surfaceHeight));

            foreach (AnnotationRenderEntry entry in materializedAnnotations)
            {
                // Entries at zero or negative opacity are skipped entirely, so their preview
                // services are never called.
                if (entry.Opacity <= 0)
                {
                    continue;
                }

                // The pushed opacity scales everything the annotation draws, including preview
                // images. The finally block keeps push and pop balanced even when a helper throws,
                // though the exception still ends Flatten.
                context.PushOpacity(entry.Opacity);

                try
                {
                    DrawAnnotation(context, sourceImage, entry.Annotation);
                }
                finally
                {
                    context.Pop();
                }
            }
        }

        // The target has the source's pixel size and DPI, so the surface computed above fills it
        // exactly.
        var bitmap = new RenderTargetBitmap(
            pixelWidth,
            pixelHeight,
            dpiX,
            dpiY,
            PixelFormats.Pbgra32);

        bitmap.Render(visual);
        // Freezing makes the bitmap immutable and usable from other threads.
        bitmap.Freeze();

        return bitmap;
    }

    /// <summary>
    /// Routes each annotation to its helper by concrete type. An unlisted type throws
    /// NotSupportedException, which aborts the whole flatten.
    /// </summary>
    private void DrawAnnotation(
        DrawingContext context,
        BitmapSource sourceImage,
        AnnotationElement annotation)
    {
        switch (annotation)
        {
            case StrokeAnnotation stroke:
                DrawStroke(context, stroke);
                break;

            case RectangleAnnotation rectangle:
                DrawRectangle(context, rectangle);
                break;

            case MagnifyAnnotation magnify:
                DrawMagnify(context, sourceImage, magnify);
                break;

            case SpotlightAnnotation spotlight:
                DrawSpotlight(context, sourceImage, spotlight);
                break;

            case ArrowAnnotation arrow:
                DrawArrow(context, arrow);
                break;

            case CalloutAnnotation callout:
                DrawCallout(context, callout);
                break;

            case TextAnnotation text:
                DrawTextAnnotation(context, text);
                break;

            case GlyphStampAnnotation glyphStamp:
                DrawGlyphStamp(context, glyphStamp);
                break;

            case NumberedStepAnnotation numberedStep:
                DrawNumberedStep(context, numberedStep);
                break;

            case RedactionAnnotation redaction:
                DrawRedaction(context, sourceImage, redaction);
                break;

            case FloodFillAnnotation floodFill:
                DrawFloodFill(context, floodFill);
                break;

            default:
                throw new NotSupportedException(
                    $"Annotation type '{annotation.GetType().Name}' is not supported.");
        }
    }

    private static void DrawStroke(
        DrawingContext context,
        StrokeAnnotation annotation)
    {
        // With fewer than two points there is no segment to draw.
        if (annotation.PointCount < 2)
        {
            return;
        }

        var geometry = new StreamGeometry();

        using (StreamGeometryContext geometryContext = geometry.Open())
        {
            // The path is an open, unfilled figure starting at the first point, with the remaining
            // points added as one polyline with smooth joins. It is drawn with a pen only.
            geometryContext.BeginFigure(annotation.Points[0], isFilled: false, isClosed: false);
            geometryContext.PolyLineTo(
                [.. annotation.Points.Skip(1)],
                isStroked: true,
                isSmoothJoin: true);
        }

        // Freezing lets the geometry be reused without further change tracking.
        geometry.Freeze();

        context.DrawGeometry(null, CreatePen(annotation.Style), geometry);
    }

    private static void DrawRectangle(
        DrawingContext context,
        RectangleAnnotation annotation)
    {
        if (annotation.Width <= 0 || annotation.Height <= 0)
        {
            return;
        }

        // A null fill brush draws the outline only.
        context.DrawRectangle(
            annotation.Style.FillBrush,
            CreatePen(annotation.Style),
            annotation.Bounds);
    }

    private void DrawMagnify(
        DrawingContext context,
        BitmapSource sourceImage,
        MagnifyAnnotation annotation)
    {
        // Both the source region and the display box must have positive size, or nothing is drawn.
        if (annotation.SourceWidth <= 0 ||
            annotation.SourceHeight <= 0 ||
            annotation.DisplayWidth <= 0 ||
            annotation.DisplayHeight <= 0)
        {
            return;
        }

        Pen borderPen = CreatePen(annotation.Style);
        // The preview may be null, in which case the display box shows only its fill, which is
        // white when the style has none.
        BitmapSource? previewImage = _magnifyPreviewService.CreatePreviewRegion(sourceImage, annotation);

        // Drawing order matters: the connector goes first, then the source outline, then the
        // display background and preview. The display border is drawn last so it sits on top of
        // the preview.
        context.DrawLine(borderPen, annotation.SourceConnectorPoint, annotation.DisplayConnectorPoint);
        context.DrawRectangle(null, borderPen, annotation.SourceBounds);
        context.DrawRectangle(
            annotation.Style.FillBrush ?? Brushes.White,
            null,
            annotation.DisplayBounds);

        if (previewImage is not null)
        {
            context.DrawImage(previewImage, annotation.DisplayBounds);
        }

        context.DrawRectangle(null, borderPen, annotation.DisplayBounds);
    }

    private static void DrawSpotlight(
        DrawingContext context,
        BitmapSource sourceImage,
        SpotlightAnnotation annotation)
    {
        if (annotation.Width <= 0 || annotation.Height <= 0)
        {
            return;
        }

        // This repeats Flatten's surface-size calculation so the dimming bands span the whole
        // image.
        double surfaceWidth = sourceImage.Width > 0
            ? sourceImage.Width
            : sourceImage.PixelWidth * 96d / (sourceImage.DpiX > 0 ? sourceImage.DpiX : 96d);
        double surfaceHeight = sourceImage.Height > 0
            ? sourceImage.Height
            : sourceImage.PixelHeight * 96d / (sourceImage.DpiY > 0 ? sourceImage.DpiY : 96d);

        DrawSpotlightOverlay(
            context,
            surfaceWidth,
            surfaceHeight,
            annotation);
    }

    private static void DrawArrow(
        DrawingContext context,
        ArrowAnnotation annotation)
    {
        // At or below double.Epsilon the arrow has no usable length or direction.
        if (annotation.Length <= double.Epsilon)
        {
            return;
        }

        Pen stemPen = CreatePen(annotation.Style);
        context.DrawLine(stemPen, annotation.StartPoint, annotation.EndPoint);

        var headGeometry = new StreamGeometry();

        using (StreamGeometryContext geometryContext = headGeometry.Open())
        {
            // The head is a closed triangle through the three ArrowHeadPoints. It is filled with
            // the stroke brush and no pen, so it matches the stem colour.
            geometryContext.BeginFigure(annotation.ArrowHeadPoints[0], isFilled: true, isClosed: true);
            geometryContext.LineTo(annotation.ArrowHeadPoints[1], isStroked: true, isSmoothJoin: true);
            geometryContext.LineTo(annotation.ArrowHeadPoints[2], isStroked: true, isSmoothJoin: true);
        }

        headGeometry.Freeze();

        context.DrawGeometry(annotation.Style.StrokeBrush, null, headGeometry);
    }

    private static void DrawCallout(
        DrawingContext context,
        CalloutAnnotation annotation)
    {
        if (annotation.Width <= 0 || annotation.Height <= 0)
        {
            return;
        }

        // The outline geometry is filled and stroked first, and then the text is drawn in the
        // stroke brush inside the separate text rectangle.
        context.DrawGeometry(
            annotation.Style.FillBrush,
            CreatePen(annotation.Style),
            annotation.OutlineGeometry);

        DrawCalloutText(
            context,
            annotation.Text,
            annotation.Style.StrokeBrush,
            new Rect(
                annotation.TextLeft,
                annotation.TextTop,
                annotation.TextWidth,
                annotation.TextHeight));
    }

    private static void DrawTextAnnotation(
        DrawingContext context,
        TextAnnotation annotation)
    {
        if (annotation.Width <= 0 || annotation.Height <= 0)
        {
            return;
        }

        DrawPlainText(
            context,
            annotation.Text,
            annotation.Style.StrokeBrush,
            annotation.Bounds,
            annotation.FontSize);
    }

    private static void DrawGlyphStamp(
        DrawingContext context,
        GlyphStampAnnotation annotation)
    {
        // A blank glyph has nothing to render.
        if (annotation.Width <= 0 || annotation.Height <= 0 || string.IsNullOrWhiteSpace(annotation.Glyph))
        {
            return;
        }

        // Glyph stamps use their own font family, while other centered text uses the default font.
        DrawCenteredText(
            context,
            annotation.Glyph,
            annotation.Style.StrokeBrush,
            annotation.Bounds,
            annotation.FontSize,
            annotation.RenderFontFamily,
            FontWeights.SemiBold);
    }

    private static void DrawNumberedStep(
        DrawingContext context,
        NumberedStepAnnotation annotation)
    {
        if (annotation.Size <= 0)
        {
            return;
        }

        // The badge is a circle inscribed in the square at Left, Top with side Size. For example,
        // Size 32 at (10, 20) gives center (26, 36) and radius 16.
        context.DrawEllipse(
            annotation.BadgeFillBrush,
            CreatePen(annotation.Style),
            new WpfPoint(annotation.Left + (annotation.Size / 2d), annotation.Top + (annotation.Size / 2d)),
            annotation.Size / 2d,
            annotation.Size / 2d);

        DrawCenteredText(
            context,
            annotation.BadgeLabel,
            annotation.LabelBrush,
            annotation.Bounds,
            annotation.BadgeFontSize);
    }

    private void DrawRedaction(
        DrawingContext context,
        BitmapSource sourceImage,
        RedactionAnnotation annotation)
    {
        if (annotation.Width <= 0 || annotation.Height <= 0)
        {
            return;
        }

        // The effect preview is drawn into Bounds, and the fill and outline are then drawn over
        // it. A null preview leaves only the fill and pen.
        BitmapSource? previewImage = _redactionEffectService.CreatePreviewRegion(sourceImage, annotation);

        if (previewImage is not null)
        {
            context.DrawImage(previewImage, annotation.Bounds);
        }

        context.DrawRectangle(
            annotation.Style.FillBrush,
            CreatePen(annotation.Style),
            annotation.Bounds);
    }

    private static void DrawFloodFill(
        DrawingContext context,
        FloodFillAnnotation annotation)
    {
        if (annotation.Width <= 0 || annotation.Height <= 0)
        {
            return;
        }

        // The flood fill result is a prepared image that is simply stretched into Bounds.
        context.DrawImage(annotation.PreviewImage, annotation.Bounds);
    }

    private static void DrawSpotlightOverlay(
        DrawingContext context,
        double surfaceWidth,
        double surfaceHeight,
        SpotlightAnnotation annotation)
    {
        // A null fill skips the dimming but keeps the outline. The four bands cover above, left,
        // right and below the spotlight rectangle; a spotlight moved past the top or left edge
        // leaves those bands empty.
        SolidColorBrush? overlayBrush = annotation.Style.FillBrush;

        if (overlayBrush is not null)
        {
            context.DrawRectangle(overlayBrush, null, new Rect(0, 0, surfaceWidth, Math.Max(0, annotation.Top)));
            context.DrawRectangle(overlayBrush, null, new Rect(0, annotation.Top, Math.Max(0, annotation.Left), annotation.Height));
            // The right and bottom bands start at the spotlight edge but use the full surface
            // width or height, so they extend past the image. Anything outside the render target
            // is dropped.
            context.DrawRectangle(overlayBrush, null, new Rect(annotation.Right, annotation.Top, surfaceWidth, annotation.Height));
            context.DrawRectangle(overlayBrush, null, new Rect(0, annotation.Bottom, surfaceWidth, surfaceHeight));
        }

        // The outline is drawn whether or not a dimming fill exists.
        context.DrawRectangle(null, CreatePen(annotation.Style), annotation.Bounds);
    }

    /// <summary>
    /// Every pen has round caps and joins and is frozen before it is returned.
    /// </summary>
    private static Pen CreatePen(AnnotationStyle style)
    {
        var pen = new Pen(style.StrokeBrush, style.StrokeThickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

        if (style.StrokeDashArray.Count > 0)
        {
            // WPF dash lengths are multiples of the pen thickness. An empty array keeps a solid
            // line.
            pen.DashStyle = new DashStyle(style.StrokeDashArray, 0);
        }

        pen.Freeze();

        return pen;
    }

    private static void DrawCalloutText(
        DrawingContext context,
        string text,
        Brush brush,
        Rect bounds)
    {
        if (string.IsNullOrWhiteSpace(text) || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // The font size is 24% of the box height, clamped to 11 through 20. For example, height 60
        // gives 14.4, height 30 gives 7.2 which is raised to 11, and height 100 gives 24 which is
        // capped at 20.
        var formattedText = CreateFormattedText(text, brush, Math.Clamp(bounds.Height * 0.24, 11, 20));
        // Padding is 7 on each side horizontally and 6 vertically. The limits never fall below 1,
        // so a box 10 wide still gets a 1-unit text width.
        double maxWidth = Math.Max(1, bounds.Width - 14);
        double maxHeight = Math.Max(1, bounds.Height - 12);

        formattedText.MaxTextWidth = maxWidth;
        formattedText.MaxTextHeight = maxHeight;
        // Text beyond the width or height limits is cut off with an ellipsis.
        formattedText.Trimming = TextTrimming.CharacterEllipsis;

        context.DrawText(
            formattedText,
            new WpfPoint(
                bounds.Left + 7,
                bounds.Top + 6));
    }

    private static void DrawPlainText(
        DrawingContext context,
        string text,
        Brush brush,
        Rect bounds,
        double fontSize)
    {
        if (string.IsNullOrWhiteSpace(text) || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var formattedText = CreateFormattedText(text, brush, fontSize);
        formattedText.MaxTextWidth = Math.Max(1, bounds.Width);
        formattedText.MaxTextHeight = Math.Max(1, bounds.Height);
        formattedText.Trimming = TextTrimming.CharacterEllipsis;

        context.DrawText(
            formattedText,
            new WpfPoint(bounds.Left, bounds.Top));
    }

    private static void DrawCenteredText(
        DrawingContext context,
        string text,
        Brush brush,
        Rect bounds,
        double fontSize)
    {
        if (string.IsNullOrWhiteSpace(text) || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var formattedText = CreateFormattedText(text, brush, fontSize);
        // Offsets are clamped at 0, so text larger than the box starts at its left and top edges
        // and overflows right and down.
        var point = new WpfPoint(
            bounds.Left + Math.Max(0, (bounds.Width - formattedText.WidthIncludingTrailingWhitespace) / 2d),
            bounds.Top + Math.Max(0, (bounds.Height - formattedText.Height) / 2d));

        context.DrawText(formattedText, point);
    }

    private static void DrawCenteredText(
        DrawingContext context,
        string text,
        Brush brush,
        Rect bounds,
        double fontSize,
        FontFamily fontFamily,
        FontWeight fontWeight)
    {
        if (string.IsNullOrWhiteSpace(text) || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var formattedText = CreateFormattedText(text, brush, fontSize, fontFamily, fontWeight);
        // This is the same centering rule as the default-font overload, applied with the caller's
        // family and weight.
        var point = new WpfPoint(
            bounds.Left + Math.Max(0, (bounds.Width - formattedText.WidthIncludingTrailingWhitespace) / 2d),
            bounds.Top + Math.Max(0, (bounds.Height - formattedText.Height) / 2d));

        context.DrawText(formattedText, point);
    }

    private static FormattedText CreateFormattedText(
        string text,
        Brush brush,
        double fontSize)
    {
        // The default typeface is Segoe UI SemiBold.
        return CreateFormattedText(
            text,
            brush,
            fontSize,
            new FontFamily("Segoe UI"),
            FontWeights.SemiBold);
    }

    private static FormattedText CreateFormattedText(
        string text,
        Brush brush,
        double fontSize,
        FontFamily fontFamily,
        FontWeight fontWeight)
    {
        // Invariant culture and left-to-right flow keep layout independent of the user's locale. A
        // pixelsPerDip of 1 measures text as at 96 DPI regardless of the output DPI.
        return new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(
                fontFamily,
                FontStyles.Normal,
                fontWeight,
                FontStretches.Normal),
            fontSize,
            brush,
            1);
    }
}
