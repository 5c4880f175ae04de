/*
 * Works out selection for drawn annotations: which element a point hits, the frame and handles
 * shown around a selection, and new elements for moving, restyling, duplicating and resizing.
 * Every editing method returns a freshly built annotation of the same concrete type and never
 * changes the one passed in. Hit testing and handle lookup pad each shape by an amount based on
 * its stroke thickness, so thin lines stay easy to pick. Each public method switches on the
 * concrete annotation type, and the rectangle-like types share helpers for corners, opposite
 * corners and padded bounds. The class holds no state between calls, so calls can come in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Stateless service: every public method works only on its arguments and reads no fields, and the
/// members it calls are all static.
/// </summary>
public sealed class AnnotationSelectionService
{
    /// <summary>
    /// Smallest hit tolerance, in the same units as annotation coordinates. GetHitPadding raises it
    /// for thick strokes.
    /// </summary>
    private const double MinimumHitPadding = 6.0;
    /// <summary>
    /// Smallest padding added around arrow and stroke selection frames. It is smaller than the hit
    /// padding, so the visible frame can sit inside the clickable area.
    /// </summary>
    private const double SelectionFramePadding = 4.0;
    private const double ResizeHandleHitSize = 10.0;

    /// <summary>
    /// Returns the element under the point, or null when nothing is hit. Each element type has its
    /// own test in Contains.
    /// </summary>
    public AnnotationElement? HitTest(IReadOnlyList<AnnotationElement> annotations, Point point)
    {
        ArgumentNullException.ThrowIfNull(annotations);

        // Walks the list from the end, so when shapes overlap, the element latest in the list is
        // returned rather than an earlier one.
        for (var index = annotations.Count - 1; index >= 0; index--)
        {
            var annotation = annotations[index];
            // Null entries are skipped instead of throwing, unlike the combined GetSelectionFrame,
            // which rejects them.
            if (annotation is not null && Contains(annotation, point))
            {
                return annotation;
            }
        }

        return null;
    }

    /// <summary>
    /// Rectangle-like types return their stored bounds unpadded. Magnify uses only its display
    /// rectangle, not its source area. Arrows and strokes get a frame computed from their points
    /// plus selection padding. Unknown types give Rect.Empty, which the combined overload then
    /// ignores.
    /// </summary>
    public Rect GetSelectionFrame(AnnotationElement annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);

        return annotation switch
        {
            RectangleAnnotation rectangle => rectangle.Bounds,
            MagnifyAnnotation magnify => magnify.DisplayBounds,
            SpotlightAnnotation spotlight => spotlight.Bounds,
            CalloutAnnotation callout => callout.Bounds,
            TextAnnotation text => text.Bounds,
            GlyphStampAnnotation glyphStamp => glyphStamp.Bounds,
            NumberedStepAnnotation numberedStep => numberedStep.Bounds,
            RedactionAnnotation redaction => redaction.Bounds,
            FloodFillAnnotation floodFill => floodFill.Bounds,
            ArrowAnnotation arrow => BuildArrowBounds(arrow, GetSelectionPadding(arrow.Style.StrokeThickness)),
            StrokeAnnotation stroke => BuildStrokeBounds(stroke, GetSelectionPadding(stroke.Style.StrokeThickness)),
            _ => Rect.Empty,
        };
    }

    /// <summary>
    /// Builds the smallest rectangle that covers the frames of all given elements. Returns
    /// Rect.Empty for an empty list or when every frame is empty.
    /// </summary>
    public Rect GetSelectionFrame(IReadOnlyList<AnnotationElement> annotations)
    {
        ArgumentNullException.ThrowIfNull(annotations);

        Rect? combinedFrame = null;
        foreach (var annotation in annotations)
        {
            // A null element throws here even after earlier elements were already processed.
            // Nothing has been changed by then, because the loop only builds a local rectangle.
            ArgumentNullException.ThrowIfNull(annotation);

            var frame = GetSelectionFrame(annotation);
            // Empty frames are skipped so they do not take part in the union. Starting from a null
            // accumulator lets the first real frame seed the result.
            if (frame.IsEmpty)
            {
                continue;
            }

            combinedFrame = combinedFrame is null
                ? frame
                : Rect.Union(combinedFrame.Value, frame);
        }

        return combinedFrame ?? Rect.Empty;
    }

    /// <summary>
    /// Rectangle-like types get four corner handles, and arrows get one handle per endpoint. Flood
    /// fills and any other type, strokes included, get an empty list, so they show no handles and
    /// cannot be resized through them.
    /// </summary>
    public IReadOnlyList<AnnotationSelectionHandle> GetSelectionHandles(AnnotationElement annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);

        return annotation switch
        {
            RectangleAnnotation rectangle => BuildCornerHandles(rectangle.Bounds),
            MagnifyAnnotation magnify => BuildCornerHandles(magnify.DisplayBounds),
            SpotlightAnnotation spotlight => BuildCornerHandles(spotlight.Bounds),
            CalloutAnnotation callout => BuildCornerHandles(callout.Bounds),
            TextAnnotation text => BuildCornerHandles(text.Bounds),
            GlyphStampAnnotation glyphStamp => BuildCornerHandles(glyphStamp.Bounds),
            NumberedStepAnnotation numberedStep => BuildCornerHandles(numberedStep.Bounds),
            RedactionAnnotation redaction => BuildCornerHandles(redaction.Bounds),
            FloodFillAnnotation => Array.Empty<AnnotationSelectionHandle>(),
            ArrowAnnotation arrow => BuildArrowHandles(arrow),
            _ => Array.Empty<AnnotationSelectionHandle>(),
        };
    }

    /// <summary>
    /// Moves an element by adding delta to every stored coordinate, keeping sizes, style and
    /// content. Magnify shifts both its source area and its display area, so the magnified region
    /// moves together with its display. Arrows move both endpoints, and strokes move every point.
    /// Types not listed throw NotSupportedException rather than being returned unmoved.
    /// </summary>
    public AnnotationElement Translate(AnnotationElement annotation, Vector delta)
    {
        ArgumentNullException.ThrowIfNull(annotation);

        return annotation switch
        {
            RectangleAnnotation rectangle => new RectangleAnnotation(
                rectangle.Style,
                rectangle.Left + delta.X,
                rectangle.Top + delta.Y,
                rectangle.Width,
                rectangle.Height),
            MagnifyAnnotation magnify => new MagnifyAnnotation(
                magnify.Style,
                magnify.SourceLeft + delta.X,
                magnify.SourceTop + delta.Y,
                magnify.SourceWidth,
                magnify.SourceHeight,
                magnify.DisplayLeft + delta.X,
                magnify.DisplayTop + delta.Y,
                magnify.DisplayWidth,
                magnify.DisplayHeight),
            SpotlightAnnotation spotlight => new SpotlightAnnotation(
                spotlight.Style,
                spotlight.Left + delta.X,
                spotlight.Top + delta.Y,
                spotlight.Width,
                spotlight.Height),
            CalloutAnnotation callout => new CalloutAnnotation(
                callout.Style,
                callout.Left + delta.X,
                callout.Top + delta.Y,
                callout.Width,
                callout.Height,
                callout.Text,
                callout.Variant),
            TextAnnotation text => new TextAnnotation(
                text.Style,
                text.Left + delta.X,
                text.Top + delta.Y,
                text.Width,
                text.Height,
                text.Text),
            GlyphStampAnnotation glyphStamp => new GlyphStampAnnotation(
                glyphStamp.Style,
                glyphStamp.Left + delta.X,
                glyphStamp.Top + delta.Y,
                glyphStamp.Width,
                glyphStamp.Height,
                glyphStamp.GlyphKey,
                glyphStamp.Glyph,
                glyphStamp.FontFamilyName),
            NumberedStepAnnotation numberedStep => new NumberedStepAnnotation(
                numberedStep.Style,
                numberedStep.Left + delta.X,
                numberedStep.Top + delta.Y,
                numberedStep.Size,
                numberedStep.Number,
                numberedStep.Variant),
            RedactionAnnotation redaction => new RedactionAnnotation(
                redaction.Style,
                redaction.Left + delta.X,
                redaction.Top + delta.Y,
                redaction.Width,
                redaction.Height,
                redaction.PixelBlockSize),
            FloodFillAnnotation floodFill => new FloodFillAnnotation(
                floodFill.Style,
                floodFill.Left + delta.X,
                floodFill.Top + delta.Y,
                floodFill.Width,
                floodFill.Height,
                floodFill.PixelWidth,
                floodFill.PixelHeight,
                floodFill.Runs),
            ArrowAnnotation arrow => new ArrowAnnotation(
                arrow.Style,
                arrow.StartPoint + delta,
                arrow.EndPoint + delta),
            StrokeAnnotation stroke => new StrokeAnnotation(
                stroke.Style,
                stroke.Points.Select(point => point + delta)),
            _ => throw new NotSupportedException($"Unsupported annotation type '{annotation.GetType().Name}'."),
        };
    }

    /// <summary>
    /// Rebuilds the element with the new style and unchanged geometry and content. Redaction is the
    /// only case that derives extra data from the style, via ResolveRedactionPixelBlockSize. Types
    /// not listed throw NotSupportedException.
    /// </summary>
    public AnnotationElement ApplyStyle(AnnotationElement annotation, AnnotationStyle style)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        ArgumentNullException.ThrowIfNull(style);

        return annotation switch
        {
            RectangleAnnotation rectangle => new RectangleAnnotation(
                style,
                rectangle.Left,
                rectangle.Top,
                rectangle.Width,
                rectangle.Height),
            MagnifyAnnotation magnify => new MagnifyAnnotation(
                style,
                magnify.SourceLeft,
                magnify.SourceTop,
                magnify.SourceWidth,
                magnify.SourceHeight,
                magnify.DisplayLeft,
                magnify.DisplayTop,
                magnify.DisplayWidth,
                magnify.DisplayHeight),
            SpotlightAnnotation spotlight => new SpotlightAnnotation(
                style,
                spotlight.Left,
                spotlight.Top,
                spotlight.Width,
                spotlight.Height),
            CalloutAnnotation callout => new CalloutAnnotation(
                style,
                callout.Left,
                callout.Top,
                callout.Width,
                callout.Height,
                callout.Text,
                callout.Variant),
            TextAnnotation text => new TextAnnotation(
                style,
                text.Left,
                text.Top,
                text.Width,
                text.Height,
                text.Text),
            GlyphStampAnnotation glyphStamp => new GlyphStampAnnotation(
                style,
                glyphStamp.Left,
                glyphStamp.Top,
                glyphStamp.Width,
                glyphStamp.Height,
                glyphStamp.GlyphKey,
                glyphStamp.Glyph,
                glyphStamp.FontFamilyName),
            NumberedStepAnnotation numberedStep => new NumberedStepAnnotation(
                style,
                numberedStep.Left,
                numberedStep.Top,
                numberedStep.Size,
                numberedStep.Number,
                numberedStep.Variant),
            RedactionAnnotation redaction => new RedactionAnnotation(
                style,
                redaction.Left,
                redaction.Top,
                redaction.Width,
                redaction.Height,
                ResolveRedactionPixelBlockSize(style, redaction.PixelBlockSize)),
            FloodFillAnnotation floodFill => new FloodFillAnnotation(
                style,
                floodFill.Left,
                floodFill.Top,
                floodFill.Width,
                floodFill.Height,
                floodFill.PixelWidth,
                floodFill.PixelHeight,
                floodFill.Runs),
            ArrowAnnotation arrow => new ArrowAnnotation(
                style,
                arrow.StartPoint,
                arrow.EndPoint),
            StrokeAnnotation stroke => new StrokeAnnotation(
                style,
                stroke.Points),
            _ => throw new NotSupportedException($"Unsupported annotation type '{annotation.GetType().Name}'."),
        };
    }

    /// <summary>
    /// Builds a copy moved by offset. A numbered step can be given a new number. For example,
    /// duplicating step 3 with numberedStepNumber 4 gives a step labelled 4, while passing null
    /// keeps 3. Every other type is simply translated, so it must be a type Translate supports.
    /// </summary>
    public AnnotationElement Duplicate(AnnotationElement annotation, Vector offset, int? numberedStepNumber = null)
    {
        ArgumentNullException.ThrowIfNull(annotation);

        return annotation is NumberedStepAnnotation numberedStep
            ? new NumberedStepAnnotation(
                numberedStep.Style,
                numberedStep.Left + offset.X,
                numberedStep.Top + offset.Y,
                numberedStep.Size,
                numberedStepNumber ?? numberedStep.Number,
                numberedStep.Variant)
            : Translate(annotation, offset);
    }

    /// <summary>
    /// Returns a resized copy while a handle is dragged to currentPoint. Flood fills, strokes and
    /// unknown types come back unchanged instead of throwing. A handle that does not fit the type,
    /// such as a corner handle on an arrow, also leaves the element unchanged.
    /// </summary>
    public AnnotationElement Resize(AnnotationElement annotation, AnnotationResizeHandle handle, Point currentPoint)
    {
        ArgumentNullException.ThrowIfNull(annotation);

        return annotation switch
        {
            RectangleAnnotation rectangle => ResizeRectangle(rectangle, handle, currentPoint),
            MagnifyAnnotation magnify => ResizeMagnify(magnify, handle, currentPoint),
            SpotlightAnnotation spotlight => ResizeSpotlight(spotlight, handle, currentPoint),
            CalloutAnnotation callout => ResizeCallout(callout, handle, currentPoint),
            TextAnnotation text => ResizeText(text, handle, currentPoint),
            GlyphStampAnnotation glyphStamp => ResizeGlyphStamp(glyphStamp, handle, currentPoint),
            NumberedStepAnnotation numberedStep => ResizeNumberedStep(numberedStep, handle, currentPoint),
            RedactionAnnotation redaction => ResizeRedaction(redaction, handle, currentPoint),
            ArrowAnnotation arrow => ResizeArrow(arrow, handle, currentPoint),
            _ => annotation,
        };
    }

    /// <summary>
    /// Finds which handle, if any, lies under the point. It should be called before Resize so the
    /// returned handle matches the element's type. Types without handles set None and return false.
    /// </summary>
    public bool TryGetResizeHandle(AnnotationElement annotation, Point point, out AnnotationResizeHandle handle)
    {
        ArgumentNullException.ThrowIfNull(annotation);

        switch (annotation)
        {
            case RectangleAnnotation rectangle:
                return TryGetCornerHandle(rectangle.Bounds, rectangle.Style.StrokeThickness, point, out handle);
            case MagnifyAnnotation magnify:
                return TryGetCornerHandle(magnify.DisplayBounds, magnify.Style.StrokeThickness, point, out handle);
            case SpotlightAnnotation spotlight:
                return TryGetCornerHandle(spotlight.Bounds, spotlight.Style.StrokeThickness, point, out handle);
            case CalloutAnnotation callout:
                return TryGetCornerHandle(callout.Bounds, callout.Style.StrokeThickness, point, out handle);
            case TextAnnotation text:
                return TryGetCornerHandle(text.Bounds, text.Style.StrokeThickness, point, out handle);
            case GlyphStampAnnotation glyphStamp:
                return TryGetCornerHandle(glyphStamp.Bounds, glyphStamp.Style.StrokeThickness, point, out handle);
            case NumberedStepAnnotation numberedStep:
                return TryGetCornerHandle(numberedStep.Bounds, numberedStep.Style.StrokeThickness, point, out handle);
            case RedactionAnnotation redaction:
                return TryGetCornerHandle(redaction.Bounds, redaction.Style.StrokeThickness, point, out handle);
            case ArrowAnnotation arrow:
                return TryGetArrowHandle(arrow, point, out handle);
            default:
                handle = AnnotationResizeHandle.None;
                return false;
        }
    }

    /// <summary>
    /// Rectangle-like shapes count as hit anywhere inside their bounds grown by the hit padding.
    /// Spotlight, magnify, arrow and stroke use shape-specific tests, and flood fill defers to its
    /// own Contains. Unknown types are never hit.
    /// </summary>
    private static bool Contains(AnnotationElement annotation, Point point)
    {
        return annotation switch
        {
            RectangleAnnotation rectangle => Inflate(rectangle.Bounds, GetHitPadding(rectangle.Style.StrokeThickness)).Contains(point),
            MagnifyAnnotation magnify => HitsMagnify(magnify, point),
            SpotlightAnnotation spotlight => HitsSpotlight(spotlight, point),
            CalloutAnnotation callout => Inflate(callout.Bounds, GetHitPadding(callout.Style.StrokeThickness)).Contains(point),
            TextAnnotation text => Inflate(text.Bounds, GetHitPadding(text.Style.StrokeThickness)).Contains(point),
            GlyphStampAnnotation glyphStamp => Inflate(glyphStamp.Bounds, GetHitPadding(glyphStamp.Style.StrokeThickness)).Contains(point),
            NumberedStepAnnotation numberedStep => Inflate(numberedStep.Bounds, GetHitPadding(numberedStep.Style.StrokeThickness)).Contains(point),
            RedactionAnnotation redaction => Inflate(redaction.Bounds, GetHitPadding(redaction.Style.StrokeThickness)).Contains(point),
            FloodFillAnnotation floodFill => floodFill.Contains(point),
            ArrowAnnotation arrow => HitsArrow(arrow, point),
            StrokeAnnotation stroke => HitsStroke(stroke, point),
            _ => false,
        };
    }

    /// <summary>
    /// Measures only the distance to the straight shaft from start to end, so clicking the
    /// arrowhead's outer points counts only when they lie within the padding of that shaft.
    /// </summary>
    private static bool HitsArrow(ArrowAnnotation arrow, Point point)
    {
        return DistanceToSegment(point, arrow.StartPoint, arrow.EndPoint) <= GetHitPadding(arrow.Style.StrokeThickness);
    }

    /// <summary>
    /// Tests each consecutive pair of points as a segment and returns on the first close one. A
    /// stroke with zero or one point has no segments and is never hit.
    /// </summary>
    private static bool HitsStroke(StrokeAnnotation stroke, Point point)
    {
        var padding = GetHitPadding(stroke.Style.StrokeThickness);
        for (var index = 1; index < stroke.Points.Count; index++)
        {
            var start = stroke.Points[index - 1];
            var end = stroke.Points[index];
            if (DistanceToSegment(point, start, end) <= padding)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only the band around the spotlight's edge counts as a hit, so clicks inside it can reach
    /// what lies beneath. Example: bounds 0,0 to 100,100 with thickness 2 give padding 6. Point
    /// (3,50) is in the outer rectangle but not the inner 6..94 rectangle, so it hits, while
    /// (50,50) does not.
    /// </summary>
    private static bool HitsSpotlight(SpotlightAnnotation spotlight, Point point)
    {
        var padding = GetHitPadding(spotlight.Style.StrokeThickness);
        var outerBounds = Inflate(spotlight.Bounds, padding);
        if (!outerBounds.Contains(point))
        {
            return false;
        }

        var innerBounds = spotlight.Bounds;
        // Shrinking a rectangle narrower than twice the padding, for example 10 wide with padding
        // 6, leaves WPF's Rect.Empty. The test below then treats the whole padded area as a hit.
        innerBounds.Inflate(-padding, -padding);
        return innerBounds.IsEmpty || !innerBounds.Contains(point);
    }

    /// <summary>
    /// A magnify element is hit on its padded source area, on its padded display area, or near the
    /// connector line between the two.
    /// </summary>
    private static bool HitsMagnify(MagnifyAnnotation magnify, Point point)
    {
        var padding = GetHitPadding(magnify.Style.StrokeThickness);
        return Inflate(magnify.SourceBounds, padding).Contains(point) ||
               Inflate(magnify.DisplayBounds, padding).Contains(point) ||
               DistanceToSegment(point, magnify.SourceConnectorPoint, magnify.DisplayConnectorPoint) <= padding;
    }

    /// <summary>
    /// Covers the start, the end and the arrowhead points, so the frame encloses the head as well
    /// as the shaft. The array always holds at least the two endpoints, so Min and Max have values
    /// to work on.
    /// </summary>
    private static Rect BuildArrowBounds(ArrowAnnotation arrow, double padding)
    {
        var points = new[] { arrow.StartPoint, arrow.EndPoint }
            .Concat(arrow.ArrowHeadPoints)
            .ToArray();
        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);

        return Inflate(
            new Rect(
                new Point(minX, minY),
                new Point(maxX, maxY)),
            padding);
    }

    /// <summary>
    /// Enumerable.Min and Max throw on an empty sequence, so this needs at least one point in the
    /// stroke.
    /// </summary>
    private static Rect BuildStrokeBounds(StrokeAnnotation stroke, double padding)
    {
        var minX = stroke.Points.Min(point => point.X);
        var minY = stroke.Points.Min(point => point.Y);
        var maxX = stroke.Points.Max(point => point.X);
        var maxY = stroke.Points.Max(point => point.Y);

        return Inflate(
            new Rect(
                new Point(minX, minY),
                new Point(maxX, maxY)),
            padding);
    }

    /// <summary>
    /// Rect is a value type, so the parameter is a copy. Inflating it and returning it leaves the
    /// caller's rectangle unchanged.
    /// </summary>
    private static Rect Inflate(Rect rect, double padding)
    {
        rect.Inflate(padding, padding);
        return rect;
    }

    /// <summary>
    /// Square of side 2 × hitRadius centred on the handle point. For example, centre (10,10) and
    /// radius 5 give a rectangle from 5,5 to 15,15.
    /// </summary>
    private static Rect BuildHandleRect(Point center, double hitRadius)
    {
        return new Rect(center.X - hitRadius, center.Y - hitRadius, hitRadius * 2.0, hitRadius * 2.0);
    }

    /// <summary>
    /// Handles are listed in order around the rectangle: top-left, top-right, bottom-right,
    /// bottom-left.
    /// </summary>
    private static IReadOnlyList<AnnotationSelectionHandle> BuildCornerHandles(Rect bounds)
    {
        return
        [
            new AnnotationSelectionHandle(AnnotationResizeHandle.TopLeft, bounds.Left, bounds.Top),
            new AnnotationSelectionHandle(AnnotationResizeHandle.TopRight, bounds.Right, bounds.Top),
            new AnnotationSelectionHandle(AnnotationResizeHandle.BottomRight, bounds.Right, bounds.Bottom),
            new AnnotationSelectionHandle(AnnotationResizeHandle.BottomLeft, bounds.Left, bounds.Bottom),
        ];
    }

    /// <summary>
    /// One handle on each endpoint, tagged StartPoint or EndPoint to match what ResizeArrow
    /// expects.
    /// </summary>
    private static IReadOnlyList<AnnotationSelectionHandle> BuildArrowHandles(ArrowAnnotation arrow)
    {
        return
        [
            new AnnotationSelectionHandle(AnnotationResizeHandle.StartPoint, arrow.StartPoint.X, arrow.StartPoint.Y),
            new AnnotationSelectionHandle(AnnotationResizeHandle.EndPoint, arrow.EndPoint.X, arrow.EndPoint.Y),
        ];
    }

    /// <summary>
    /// Handle hit radius is half the stroke thickness plus 2, but never under 5. Thickness 2 gives
    /// 5, and thickness 12 gives 8. On a small rectangle the corner squares can overlap. The checks
    /// run in order, so top-left wins, then top-right, then bottom-right.
    /// </summary>
    private static bool TryGetCornerHandle(Rect bounds, double strokeThickness, Point point, out AnnotationResizeHandle handle)
    {
        var radius = Math.Max(5.0, strokeThickness / 2.0 + 2.0);
        if (BuildHandleRect(bounds.TopLeft, radius).Contains(point))
        {
            handle = AnnotationResizeHandle.TopLeft;
            return true;
        }

        if (BuildHandleRect(bounds.TopRight, radius).Contains(point))
        {
            handle = AnnotationResizeHandle.TopRight;
            return true;
        }

        if (BuildHandleRect(bounds.BottomRight, radius).Contains(point))
        {
            handle = AnnotationResizeHandle.BottomRight;
            return true;
        }

        if (BuildHandleRect(bounds.BottomLeft, radius).Contains(point))
        {
            handle = AnnotationResizeHandle.BottomLeft;
            return true;
        }

        handle = AnnotationResizeHandle.None;
        return false;
    }

    /// <summary>
    /// Uses the same radius rule as the corner handles. When the endpoints are close enough for the
    /// squares to overlap, the start point is chosen first.
    /// </summary>
    private static bool TryGetArrowHandle(ArrowAnnotation arrow, Point point, out AnnotationResizeHandle handle)
    {
        var radius = Math.Max(5.0, arrow.Style.StrokeThickness / 2.0 + 2.0);
        if (BuildHandleRect(arrow.StartPoint, radius).Contains(point))
        {
            handle = AnnotationResizeHandle.StartPoint;
            return true;
        }

        if (BuildHandleRect(arrow.EndPoint, radius).Contains(point))
        {
            handle = AnnotationResizeHandle.EndPoint;
            return true;
        }

        handle = AnnotationResizeHandle.None;
        return false;
    }

    /// <summary>
    /// Keeps the corner opposite the dragged handle fixed and rebuilds the rectangle from that
    /// anchor and the pointer through FromPoints. For example, dragging top-left on bounds 0,0 to
    /// 100,50 anchors at (100,50).
    /// </summary>
    private static RectangleAnnotation ResizeRectangle(RectangleAnnotation rectangle, AnnotationResizeHandle handle, Point currentPoint)
    {
        return handle switch
        {
            AnnotationResizeHandle.TopLeft => RectangleAnnotation.FromPoints(rectangle.Style, new Point(rectangle.Bounds.Right, rectangle.Bounds.Bottom), currentPoint),
            AnnotationResizeHandle.TopRight => RectangleAnnotation.FromPoints(rectangle.Style, new Point(rectangle.Bounds.Left, rectangle.Bounds.Bottom), currentPoint),
            AnnotationResizeHandle.BottomRight => RectangleAnnotation.FromPoints(rectangle.Style, new Point(rectangle.Bounds.Left, rectangle.Bounds.Top), currentPoint),
            AnnotationResizeHandle.BottomLeft => RectangleAnnotation.FromPoints(rectangle.Style, new Point(rectangle.Bounds.Right, rectangle.Bounds.Top), currentPoint),
            _ => rectangle,
        };
    }

    /// <summary>
    /// Same anchoring as rectangles, done inline. The nullable cast lets a non-corner handle fall
    /// through to returning the spotlight unchanged.
    /// </summary>
    private static SpotlightAnnotation ResizeSpotlight(SpotlightAnnotation spotlight, AnnotationResizeHandle handle, Point currentPoint)
    {
        var opposite = handle switch
        {
            AnnotationResizeHandle.TopLeft => (Point?)new Point(spotlight.Bounds.Right, spotlight.Bounds.Bottom),
            AnnotationResizeHandle.TopRight => (Point?)new Point(spotlight.Bounds.Left, spotlight.Bounds.Bottom),
            AnnotationResizeHandle.BottomRight => (Point?)new Point(spotlight.Bounds.Left, spotlight.Bounds.Top),
            AnnotationResizeHandle.BottomLeft => (Point?)new Point(spotlight.Bounds.Right, spotlight.Bounds.Top),
            _ => null,
        };
        return opposite is not null
            ? SpotlightAnnotation.FromPoints(spotlight.Style, opposite.Value, currentPoint)
            : spotlight;
    }

    /// <summary>
    /// Resizes only the display rectangle and leaves the source area where it was. WPF's
    /// Rect(Point, Point) takes the smallest rectangle covering both points, so dragging past the
    /// anchor flips the rectangle instead of giving a negative size. For example, anchor (100,100)
    /// and pointer (40,160) give left 40, top 100 and size 60×60.
    /// </summary>
    private static MagnifyAnnotation ResizeMagnify(MagnifyAnnotation magnify, AnnotationResizeHandle handle, Point currentPoint)
    {
        var opposite = GetOppositeCorner(magnify.DisplayBounds, handle);
        if (opposite is null)
        {
            return magnify;
        }

        var bounds = new Rect(opposite.Value, currentPoint);
        return new MagnifyAnnotation(
            magnify.Style,
            magnify.SourceLeft,
            magnify.SourceTop,
            magnify.SourceWidth,
            magnify.SourceHeight,
            bounds.Left,
            bounds.Top,
            bounds.Width,
            bounds.Height);
    }

    /// <summary>
    /// Anchors the opposite corner and keeps the callout's text and variant through FromPoints.
    /// </summary>
    private static CalloutAnnotation ResizeCallout(CalloutAnnotation callout, AnnotationResizeHandle handle, Point currentPoint)
    {
        var opposite = GetOppositeCorner(callout.Bounds, handle);
        return opposite is not null
            ? CalloutAnnotation.FromPoints(callout.Style, opposite.Value, currentPoint, callout.Text, callout.Variant)
            : callout;
    }

    /// <summary>
    /// Anchors the opposite corner and keeps the text content through FromPoints.
    /// </summary>
    private static TextAnnotation ResizeText(TextAnnotation text, AnnotationResizeHandle handle, Point currentPoint)
    {
        var opposite = GetOppositeCorner(text.Bounds, handle);
        return opposite is not null
            ? TextAnnotation.FromPoints(text.Style, opposite.Value, currentPoint, text.Text)
            : text;
    }

    /// <summary>
    /// Builds the new rectangle by hand instead of using a FromPoints helper, taking the minimum
    /// corner and absolute sizes. Example: anchor (50,50) and pointer (20,80) give left 20, top 50,
    /// width 30 and height 30.
    /// </summary>
    private static GlyphStampAnnotation ResizeGlyphStamp(GlyphStampAnnotation glyphStamp, AnnotationResizeHandle handle, Point currentPoint)
    {
        var opposite = GetOppositeCorner(glyphStamp.Bounds, handle);
        if (opposite is null)
        {
            return glyphStamp;
        }

        var left = Math.Min(opposite.Value.X, currentPoint.X);
        var top = Math.Min(opposite.Value.Y, currentPoint.Y);
        var width = Math.Abs(currentPoint.X - opposite.Value.X);
        var height = Math.Abs(currentPoint.Y - opposite.Value.Y);

        return new GlyphStampAnnotation(
            glyphStamp.Style,
            left,
            top,
            width,
            height,
            glyphStamp.GlyphKey,
            glyphStamp.Glyph,
            glyphStamp.FontFamilyName);
    }

    /// <summary>
    /// Passes the anchor, pointer, number and variant to FromPoints, so FromPoints decides how the
    /// step's single Size comes from the dragged rectangle.
    /// </summary>
    private static NumberedStepAnnotation ResizeNumberedStep(NumberedStepAnnotation numberedStep, AnnotationResizeHandle handle, Point currentPoint)
    {
        var opposite = GetOppositeCorner(numberedStep.Bounds, handle);
        return opposite is not null
            ? NumberedStepAnnotation.FromPoints(numberedStep.Style, opposite.Value, currentPoint, numberedStep.Number, numberedStep.Variant)
            : numberedStep;
    }

    /// <summary>
    /// Anchors the opposite corner and keeps the existing pixel block size. Resizing never picks up
    /// a block size from the style, unlike ApplyStyle.
    /// </summary>
    private static RedactionAnnotation ResizeRedaction(RedactionAnnotation redaction, AnnotationResizeHandle handle, Point currentPoint)
    {
        var opposite = GetOppositeCorner(redaction.Bounds, handle);
        return opposite is not null
            ? RedactionAnnotation.FromPoints(redaction.Style, opposite.Value, currentPoint, redaction.PixelBlockSize)
            : redaction;
    }

    /// <summary>
    /// Takes the block size from the style only when the style pixelates and gives a strength. For
    /// example, Pixelate with strength 12 gives 12. Any other effect kind, or a missing strength,
    /// keeps the redaction's current size.
    /// </summary>
    private static int ResolveRedactionPixelBlockSize(AnnotationStyle style, int fallbackPixelBlockSize)
    {
        return style.RedactionEffectKind == RedactionEffectKind.Pixelate &&
               style.RedactionEffectStrength.HasValue
            ? style.RedactionEffectStrength.Value
            : fallbackPixelBlockSize;
    }

    /// <summary>
    /// Moves only the endpoint that matches the handle and keeps the other fixed. Corner handles
    /// leave the arrow unchanged.
    /// </summary>
    private static ArrowAnnotation ResizeArrow(ArrowAnnotation arrow, AnnotationResizeHandle handle, Point currentPoint)
    {
        return handle switch
        {
            AnnotationResizeHandle.StartPoint => new ArrowAnnotation(arrow.Style, currentPoint, arrow.EndPoint),
            AnnotationResizeHandle.EndPoint => new ArrowAnnotation(arrow.Style, arrow.StartPoint, currentPoint),
            _ => arrow,
        };
    }

    /// <summary>
    /// Maps each corner handle to the diagonally opposite corner, which stays fixed during a
    /// resize. Non-corner handles give null, which callers treat as "no change".
    /// </summary>
    private static Point? GetOppositeCorner(Rect bounds, AnnotationResizeHandle handle)
    {
        return handle switch
        {
            AnnotationResizeHandle.TopLeft => new Point(bounds.Right, bounds.Bottom),
            AnnotationResizeHandle.TopRight => new Point(bounds.Left, bounds.Bottom),
            AnnotationResizeHandle.BottomRight => new Point(bounds.Left, bounds.Top),
            AnnotationResizeHandle.BottomLeft => new Point(bounds.Right, bounds.Top),
            _ => null,
        };
    }

    /// <summary>
    /// For example, thickness 4 gives max(6, 4) = 6, and thickness 20 gives max(6, 12) = 12, so
    /// thick strokes stay clickable across their whole width.
    /// </summary>
    private static double GetHitPadding(double strokeThickness)
    {
        return Math.Max(MinimumHitPadding, strokeThickness / 2.0 + 2.0);
    }

    /// <summary>
    /// Same formula as the hit padding but with a floor of 4. Thickness 2 gives 4, and thickness 10
    /// gives 7.
    /// </summary>
    private static double GetSelectionPadding(double strokeThickness)
    {
        return Math.Max(SelectionFramePadding, strokeThickness / 2.0 + 2.0);
    }

    /// <summary>
    /// Projects the point onto the line through start and end, clamps the projection to the
    /// segment, and returns the straight-line distance to that closest point. Example: segment
    /// (0,0)-(10,0) and point (15,5) give a projection of 1.5, clamped to 1. The closest point is
    /// (10,0), so the distance is about 7.07.
    /// </summary>
    private static double DistanceToSegment(Point point, Point start, Point end)
    {
        var segment = end - start;
        var segmentLengthSquared = segment.X * segment.X + segment.Y * segment.Y;
        // A segment whose ends coincide has no direction, and dividing by its squared length would
        // give NaN or infinity. Distance to the single point is used instead.
        if (segmentLengthSquared <= double.Epsilon)
        {
            return (point - start).Length;
        }

        var projection = ((point.X - start.X) * segment.X + (point.Y - start.Y) * segment.Y) / segmentLengthSquared;
        // Clamping to 0..1 keeps the closest point on the segment itself rather than on the
        // infinite line, so points beyond an end measure to that endpoint.
        projection = Math.Max(0.0, Math.Min(1.0, projection));
        var closestPoint = new Point(
            start.X + projection * segment.X,
            start.Y + projection * segment.Y);

        return (point - closestPoint).Length;
    }
}
