/*
 * Helpers for the annotation controller. They reorder selected annotations as a group within the
 * session's annotation list, resize annotations to a shared width or height, build redaction and
 * spotlight annotations from drag points, and map tools and cursor kinds to labels, cursors and
 * style family keys. Size normalization dispatches on the concrete annotation type to per-type
 * builders. A builder returns the same instance when both dimensions already match within 0.001,
 * so an unchanged annotation can be recognized by reference. Reordering returns null when the
 * resulting order equals the current one.
 */
using System.Runtime.InteropServices;
using Dallario.Editor.Controls;
using Dallario.Models;
using Dallario.Services;
using System.Windows;
using System.Windows.Input;

namespace Dallario;

internal sealed partial class EditorAnnotationController : IEditorViewportAnnotationInteractionHost, IEditorMotionAnnotationSink
{
    /// <summary>
    /// Splits the session list into selected and unselected groups, each keeping its session order,
    /// then concatenates them. moveToFront puts the selected group last; otherwise it goes first.
    /// Example: session [A,B,C,D] with B and D selected gives [A,C,B,D] to front and [B,D,A,C] to
    /// back. Selected items absent from the session list are dropped, and duplicates in the
    /// selection count once.
    /// </summary>
    private Models.AnnotationElement[]? BuildReorderedSelection(
        IReadOnlyList<Models.AnnotationElement> selectedAnnotations,
        bool moveToFront)
    {
        List<Models.AnnotationElement> orderedAnnotations = _annotationSessionService.Annotations.ToList();
        HashSet<Models.AnnotationElement> selectedLookup = new(selectedAnnotations);
        // Order comes from the session list, not from the order the caller passed the selection
        // in.
        Models.AnnotationElement[] orderedSelectedAnnotations = orderedAnnotations
            .Where(selectedLookup.Contains)
            .ToArray();
        Models.AnnotationElement[] unselectedAnnotations = orderedAnnotations
            .Where(annotation => !selectedLookup.Contains(annotation))
            .ToArray();

        Models.AnnotationElement[] reorderedAnnotations = moveToFront
            ? [.. unselectedAnnotations, .. orderedSelectedAnnotations]
            : [.. orderedSelectedAnnotations, .. unselectedAnnotations];

        // Null signals a no-op, for example moving C and D to the front of [A,B,C,D].
        return orderedAnnotations.SequenceEqual(reorderedAnnotations)
            ? null
            : reorderedAnnotations;
    }

    /// <summary>
    /// A null target keeps that dimension as it is. Annotations rejected by
    /// SupportsSizeNormalization, or of a type not listed in the switch, come back unchanged.
    /// </summary>
    private static Models.AnnotationElement NormalizeAnnotationSize(
        Models.AnnotationElement annotation,
        double? targetWidth,
        double? targetHeight)
    {
        if (!SupportsSizeNormalization(annotation))
        {
            return annotation;
        }

        return annotation switch
        {
            Models.RectangleAnnotation rectangle => NormalizeRectangle(rectangle, targetWidth, targetHeight),
            Models.SpotlightAnnotation spotlight => NormalizeSpotlight(spotlight, targetWidth, targetHeight),
            Models.CalloutAnnotation callout => NormalizeCallout(callout, targetWidth, targetHeight),
            Models.TextAnnotation text => NormalizeText(text, targetWidth, targetHeight),
            Models.GlyphStampAnnotation glyphStamp => NormalizeGlyphStamp(glyphStamp, targetWidth, targetHeight),
            Models.NumberedStepAnnotation step => NormalizeStep(step, targetWidth, targetHeight),
            Models.RedactionAnnotation redaction => NormalizeRedaction(redaction, targetWidth, targetHeight),
            _ => annotation
        };
    }

    private static Models.AnnotationElement NormalizeRectangle(
        Models.RectangleAnnotation rectangle,
        double? targetWidth,
        double? targetHeight)
    {
        // Example: a 40x20 rectangle with targetWidth 60 and no target height becomes a new 60x20
        // rectangle. With targetWidth 40.0004 it stays the same instance.
        double width = targetWidth ?? rectangle.Width;
        double height = targetHeight ?? rectangle.Height;

        // Only the size changes; Left, Top and Style are copied as they are.
        return Math.Abs(rectangle.Width - width) < 0.001 &&
            Math.Abs(rectangle.Height - height) < 0.001
            ? rectangle
            : new Models.RectangleAnnotation(rectangle.Style, rectangle.Left, rectangle.Top, width, height);
    }

    private static Models.AnnotationElement NormalizeCallout(
        Models.CalloutAnnotation callout,
        double? targetWidth,
        double? targetHeight)
    {
        double width = targetWidth ?? callout.Width;
        double height = targetHeight ?? callout.Height;

        // Text and Variant are carried over, so only the box dimensions change.
        return Math.Abs(callout.Width - width) < 0.001 &&
            Math.Abs(callout.Height - height) < 0.001
            ? callout
            : new Models.CalloutAnnotation(callout.Style, callout.Left, callout.Top, width, height, callout.Text, callout.Variant);
    }

    private static Models.AnnotationElement NormalizeSpotlight(
        Models.SpotlightAnnotation spotlight,
        double? targetWidth,
        double? targetHeight)
    {
        double width = targetWidth ?? spotlight.Width;
        double height = targetHeight ?? spotlight.Height;

        // Uses the same 0.001 tolerance as the other builders, so near-equal sizes do not create a
        // new instance.
        return Math.Abs(spotlight.Width - width) < 0.001 &&
            Math.Abs(spotlight.Height - height) < 0.001
            ? spotlight
            : new Models.SpotlightAnnotation(spotlight.Style, spotlight.Left, spotlight.Top, width, height);
    }

    private static Models.AnnotationElement NormalizeText(
        Models.TextAnnotation text,
        double? targetWidth,
        double? targetHeight)
    {
        double width = targetWidth ?? text.Width;
        double height = targetHeight ?? text.Height;

        // The text content is kept; only the layout box is resized.
        return Math.Abs(text.Width - width) < 0.001 &&
            Math.Abs(text.Height - height) < 0.001
            ? text
            : new Models.TextAnnotation(text.Style, text.Left, text.Top, width, height, text.Text);
    }

    private static Models.AnnotationElement NormalizeGlyphStamp(
        Models.GlyphStampAnnotation glyphStamp,
        double? targetWidth,
        double? targetHeight)
    {
        double width = targetWidth ?? glyphStamp.Width;
        double height = targetHeight ?? glyphStamp.Height;

        // Glyph key, glyph and font family are copied unchanged into the new stamp.
        return Math.Abs(glyphStamp.Width - width) < 0.001 &&
            Math.Abs(glyphStamp.Height - height) < 0.001
            ? glyphStamp
            : new Models.GlyphStampAnnotation(
                glyphStamp.Style,
                glyphStamp.Left,
                glyphStamp.Top,
                width,
                height,
                glyphStamp.GlyphKey,
                glyphStamp.Glyph,
                glyphStamp.FontFamilyName);
    }

    private static Models.AnnotationElement NormalizeStep(
        Models.NumberedStepAnnotation step,
        double? targetWidth,
        double? targetHeight)
    {
        // A step has one Size, so two targets are merged. Both present and equal within 0.001
        // gives that value, while both present but different gives null. A single target is used
        // directly, and none gives null. Examples: (24,24) gives 24, (24,30) gives null, and
        // (30,null) gives 30.
        double? size = targetWidth is double width && targetHeight is double height
            ? Math.Abs(width - height) < 0.001 ? width : null
            : targetWidth ?? targetHeight;

        // A null size, or a size within 0.001 of the current one, returns the step unchanged;
        // Number and Variant are preserved.
        return size is double normalizedSize && Math.Abs(step.Size - normalizedSize) >= 0.001
            ? new Models.NumberedStepAnnotation(step.Style, step.Left, step.Top, normalizedSize, step.Number, step.Variant)
            : step;
    }

    private static Models.AnnotationElement NormalizeRedaction(
        Models.RedactionAnnotation redaction,
        double? targetWidth,
        double? targetHeight)
    {
        double width = targetWidth ?? redaction.Width;
        double height = targetHeight ?? redaction.Height;

        // PixelBlockSize is kept, so resizing does not change the redaction granularity.
        return Math.Abs(redaction.Width - width) < 0.001 &&
            Math.Abs(redaction.Height - height) < 0.001
            ? redaction
            : new Models.RedactionAnnotation(
                redaction.Style,
                redaction.Left,
                redaction.Top,
                width,
                height,
                redaction.PixelBlockSize);
    }
    /// <summary>
    /// The block size passed to FromPoints is the style's RedactionEffectStrength only for the
    /// Pixelate effect, falling back to 10 when that strength is null. Every other effect kind
    /// passes 10.
    /// </summary>
    private static Models.RedactionAnnotation CreateRedactionAnnotation(
        Models.AnnotationStyle style,
        Point dragStart,
        Point currentPosition)
    {
        return Models.RedactionAnnotation.FromPoints(
            style,
            dragStart,
            currentPosition,
            style.RedactionEffectKind == Models.RedactionEffectKind.Pixelate
                ? style.RedactionEffectStrength ?? 10
                : 10);
    }

    private static Models.SpotlightAnnotation CreateSpotlightAnnotation(
        Models.AnnotationStyle style,
        Point dragStart,
        Point currentPosition)
    {
        return Models.SpotlightAnnotation.FromPoints(style, dragStart, currentPosition);
    }
    /// <summary>
    /// SizeAll is shown as the Hand cursor rather than a sizing cursor. Any unlisted kind falls
    /// back to Arrow.
    /// </summary>
    private static Cursor ResolveCursor(EditorAnnotationCursorKind cursorKind)
    {
        return cursorKind switch
        {
            EditorAnnotationCursorKind.Cross => Cursors.Cross,
            EditorAnnotationCursorKind.SizeAll => Cursors.Hand,
            EditorAnnotationCursorKind.SizeNwse => Cursors.SizeNWSE,
            EditorAnnotationCursorKind.SizeNesw => Cursors.SizeNESW,
            _ => Cursors.Arrow
        };
    }

    /// <summary>
    /// Immutable pairing of an index, an annotation and its frame; as a record it compares by all
    /// three values.
    /// </summary>
    private sealed record OrderedSelection(
        int Index,
        Models.AnnotationElement Annotation,
        Rect Frame);

    /// <summary>
    /// ImageAreaSelection is labelled "Copy Select"; any tool without a case, including unnamed
    /// enum values, yields "Off".
    /// </summary>
    private static string GetAnnotationToolLabel(AnnotationTool tool)
    {
        return tool switch
        {
            AnnotationTool.Select => "Select",
            AnnotationTool.Pen => "Pen",
            AnnotationTool.Rectangle => "Rectangle",
            AnnotationTool.Arrow => "Arrow",
            AnnotationTool.Crop => "Crop",
            AnnotationTool.Repair => "Repair",
            AnnotationTool.ImageAreaSelection => "Copy Select",
            AnnotationTool.Text => "Text",
            AnnotationTool.GlyphStamp => "Glyph",
            AnnotationTool.Callout => "Callout",
            AnnotationTool.Magnify => "Magnify",
            AnnotationTool.NumberedStep => "Step",
            AnnotationTool.Redaction => "Redact",
            AnnotationTool.Spotlight => "Spotlight",
            AnnotationTool.FloodFill => "Fill",
            AnnotationTool.Eraser => "Eraser",
            _ => "Off"
        };
    }

    /// <summary>
    /// Only these four tools name a preferred style family; every other tool returns null.
    /// </summary>
    private static string? ResolvePreferredStyleFamilyKey(AnnotationTool tool)
    {
        return tool switch
        {
            AnnotationTool.Spotlight => "spotlight",
            AnnotationTool.Magnify => "magnify",
            AnnotationTool.GlyphStamp => "glyph",
            AnnotationTool.FloodFill => "fill",
            _ => null
        };
    }

    /// <summary>
    /// Frozen brushes are immutable, which lets one static instance be shared by every controller
    /// and read from any thread.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush CustomStyleStatusBrush = CreateFrozenBrush(95, 99, 105);
    private static readonly System.Windows.Media.SolidColorBrush CustomStyleErrorBrush = CreateFrozenBrush(164, 38, 44);

    private static System.Windows.Media.SolidColorBrush CreateFrozenBrush(byte red, byte green, byte blue)
    {
        System.Windows.Media.SolidColorBrush brush = new(System.Windows.Media.Color.FromRgb(red, green, blue));
        // Must be called before the brush is stored in the static fields; a frozen brush cannot be
        // modified afterwards.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Left unfrozen so the caller can still change its Color after creation.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush CreateMutableBrush(
        System.Windows.Media.Color color)
    {
        return new System.Windows.Media.SolidColorBrush(color);
    }

    /// <summary>
    /// Each option holds a key, a display name and a description, in that order.
    /// </summary>
    private static readonly IReadOnlyList<AnnotationVariantOption> CalloutVariantOptions =
    [
        new("box", "Box", "Standard note box for compact explanations and grouped emphasis."),
        new("pointer-flag", "Pointer Flag", "Flag callout with a directional pointer for click-here guidance.")
    ];

    private static readonly IReadOnlyList<AnnotationVariantOption> StepVariantOptions =
    [
        new("number", "Number", "Standard numbered step badge for ordered walkthroughs."),
        new("letter", "Letter", "Lettered step badge for alternative sequences and grouped callouts.")
    ];

    /// <summary>
    /// Built once during type initialization from the catalog, then shared by every instance.
    /// </summary>
    private static readonly IReadOnlyList<AnnotationVariantOption> GlyphStampVariantOptions =
        GlyphStampCatalog.CreateVariantOptions();
    /// <summary>
    /// Forwards focus to the command bar, which owns the custom style name editor.
    /// </summary>
    private void FocusCustomStyleNameEditor()
    {
        _commandBarControl.FocusCustomStyleNameEditor();
    }
}
