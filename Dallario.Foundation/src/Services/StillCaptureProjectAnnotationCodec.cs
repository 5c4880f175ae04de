/*
 * Converts in-memory annotation objects into flat persisted entries and back. Serialize matches
 * each known annotation subtype and writes an entry holding a type tag string, a style entry and
 * only the fields that subtype uses. Deserialize switches on that tag and rebuilds an object only
 * when all the fields it requires are present. Colors are stored as "#AARRGGBB" text, and enum
 * values as their names, which are parsed case-insensitively with fallbacks. The tag strings
 * written by Serialize must match the case labels in Deserialize exactly, or saved entries will
 * not come back.
 */
using System.Globalization;
using System.IO;
using Dallario.Models;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace Dallario.Services;

/// <summary>
/// Stateless, so Serialize and Deserialize can be called in any order and from any caller without
/// setup.
/// </summary>
internal static class StillCaptureProjectAnnotationCodec
{
    /// <summary>
    /// Returns one entry per recognised annotation, in input order, and drops unmatched subtypes. A
    /// null list throws when Count is read, before the loop starts.
    /// </summary>
    public static IReadOnlyList<StillCaptureProjectAnnotationEntry> Serialize(
        IReadOnlyList<AnnotationElement> annotations)
    {
        // Sized to the input count, which is an upper bound because the default case can skip
        // elements.
        var serialized = new List<StillCaptureProjectAnnotationEntry>(annotations.Count);
        foreach (var annotation in annotations)
        {
            // The style is built before the switch so every case can share it. For subtypes that
            // reach the default case it is simply discarded.
            var style = SerializeStyle(annotation.Style);
            // Type patterns are tested from top to bottom. If any listed class derived from one
            // listed earlier, it would be written with the earlier tag and come back as that
            // earlier type.
            switch (annotation)
            {
                // Each point's X and Y are copied into a new array, so a stroke through (1,2) and
                // (3,4) becomes two StillCaptureProjectPoint values in the same order.
                case StrokeAnnotation stroke:
                    serialized.Add(new StillCaptureProjectAnnotationEntry(
                        "stroke",
                        style,
                        Points: stroke.Points.Select(
                            static point => new StillCaptureProjectPoint(point.X, point.Y))
                            .ToArray()));
                    continue;

                // Shares the Left/Top/Width/Height fields with spotlight, so on load the
                // "rectangle" tag is the only thing that tells the two apart.
                case RectangleAnnotation rectangle:
                    serialized.Add(new StillCaptureProjectAnnotationEntry(
                        "rectangle",
                        style,
                        Left: rectangle.Left,
                        Top: rectangle.Top,
                        Width: rectangle.Width,
                        Height: rectangle.Height));
                    continue;

                // Stores two separate rectangles, the source region and the display region, so all
                // eight numbers must survive for Deserialize to accept the entry.
                case MagnifyAnnotation magnify:
                    serialized.Add(new StillCaptureProjectAnnotationEntry(
                        "magnify",
                        style,
                        SourceLeft: magnify.SourceLeft,
                        SourceTop: magnify.SourceTop,
                        SourceWidth: magnify.SourceWidth,
                        SourceHeight: magnify.SourceHeight,
                        DisplayLeft: magnify.DisplayLeft,
                        DisplayTop: magnify.DisplayTop,
                        DisplayWidth: magnify.DisplayWidth,
                        DisplayHeight: magnify.DisplayHeight));
                    continue;

                // Written with the same four fields as rectangle. Only the tag decides which type
                // is rebuilt.
                case SpotlightAnnotation spotlight:
                    serialized.Add(new StillCaptureProjectAnnotationEntry(
                        "spotlight",
                        style,
                        Left: spotlight.Left,
                        Top: spotlight.Top,
                        Width: spotlight.Width,
                        Height: spotlight.Height));
                    continue;

                // The two points are flattened into four separate numbers. Deserialize requires
                // all four to be present.
                case ArrowAnnotation arrow:
                    serialized.Add(new StillCaptureProjectAnnotationEntry(
                        "arrow",
                        style,
                        StartX: arrow.StartPoint.X,
                        StartY: arrow.StartPoint.Y,
                        EndX: arrow.EndPoint.X,
                        EndY: arrow.EndPoint.Y));
                    continue;

                // The variant is saved by its enum name. TryParseCalloutVariant maps a missing or
                // unrecognised name back to Box.
                case CalloutAnnotation callout:
                    serialized.Add(new StillCaptureProjectAnnotationEntry(
                        "callout",
                        style,
                        Left: callout.Left,
                        Top: callout.Top,
                        Width: callout.Width,
                        Height: callout.Height,
                        Text: callout.Text,
                        CalloutVariant: callout.Variant.ToString()));
                    continue;

                case TextAnnotation text:
                    serialized.Add(new StillCaptureProjectAnnotationEntry(
                        "text",
                        style,
                        Left: text.Left,
                        Top: text.Top,
                        Width: text.Width,
                        Height: text.Height,
                        Text: text.Text));
                    continue;

                // The glyph string is stored in the shared Text field, and GlyphKey and the font
                // family name are stored alongside it.
                case GlyphStampAnnotation glyph:
                    serialized.Add(new StillCaptureProjectAnnotationEntry(
                        "glyph-stamp",
                        style,
                        Left: glyph.Left,
                        Top: glyph.Top,
                        Width: glyph.Width,
                        Height: glyph.Height,
                        Text: glyph.Glyph,
                        GlyphKey: glyph.GlyphKey,
                        FontFamilyName: glyph.FontFamilyName));
                    continue;

                // Uses the single Size field rather than Width and Height, and also stores the
                // step number. Both are required on load.
                case NumberedStepAnnotation step:
                    serialized.Add(new StillCaptureProjectAnnotationEntry(
                        "numbered-step",
                        style,
                        Left: step.Left,
                        Top: step.Top,
                        Size: step.Size,
                        Number: step.Number,
                        StepMarkerVariant: step.Variant.ToString()));
                    continue;

                // PixelBlockSize is saved as it stands. A missing value is restored as 10.
                case RedactionAnnotation redaction:
                    serialized.Add(new StillCaptureProjectAnnotationEntry(
                        "redaction",
                        style,
                        Left: redaction.Left,
                        Top: redaction.Top,
                        Width: redaction.Width,
                        Height: redaction.Height,
                        PixelBlockSize: redaction.PixelBlockSize));
                    continue;

                // Saves the mask's pixel dimensions and its runs, each copied field for field as
                // (Y, StartX, Length). For example, the run (3, 10, 5) is written unchanged.
                case FloodFillAnnotation fillMask:
                    serialized.Add(new StillCaptureProjectAnnotationEntry(
                        "flood-fill",
                        style,
                        Left: fillMask.Left,
                        Top: fillMask.Top,
                        Width: fillMask.Width,
                        Height: fillMask.Height,
                        PixelWidth: fillMask.PixelWidth,
                        PixelHeight: fillMask.PixelHeight,
                        FloodFillRuns: fillMask.Runs.Select(
                            static run => new StillCaptureProjectFloodFillRun(
                                run.Y, run.StartX, run.Length)).ToArray()));
                    continue;

                // Any other annotation subtype is skipped and leaves no trace in the output.
                default:
                    continue;
            }
        }

        return serialized;
    }

    /// <summary>
    /// Restores entries independently of each other. A bad or incomplete entry is dropped without
    /// stopping the rest, so the result can be shorter than the input.
    /// </summary>
    public static IReadOnlyList<AnnotationElement> Deserialize(
        IReadOnlyList<StillCaptureProjectAnnotationEntry>? annotations)
    {
        // A null or empty input returns the shared empty array and allocates no list.
        if (annotations is null || annotations.Count == 0)
        {
            return Array.Empty<AnnotationElement>();
        }

        var restored = new List<AnnotationElement>(annotations.Count);
        foreach (var annotation in annotations)
        {
            // Wraps each entry separately. A null Style, an invalid color string or a constructor
            // that throws only loses that one entry, which is logged by the catch below.
            try
            {
                // The style is decoded before the tag is examined, so a malformed style drops the
                // entry even when its tag is recognised.
                var style = DeserializeStyle(annotation.Style);
                // Each case pairs a tag with a guard requiring its fields. If the tag matches but
                // a field is missing, no case adds anything and the entry is dropped silently
                // without logging. For example, a "rectangle" entry with a null Height is dropped
                // this way.
                switch (annotation.Type)
                {
                    // A stroke needs at least one point, so a null or empty Points list drops the
                    // entry.
                    case "stroke" when annotation.Points is { Count: > 0 } points:
                        restored.Add(new StrokeAnnotation(
                            style,
                            points.Select(point => new Point(point.X, point.Y))));
                        continue;

                    // All four bounds must be non-null doubles. The guard's pattern variables also
                    // unwrap the nullable values for the constructor.
                    case "rectangle"
                        when annotation.Left is double left &&
                             annotation.Top is double top &&
                             annotation.Width is double width &&
                             annotation.Height is double height:
                        restored.Add(new RectangleAnnotation(
                            style,
                            left,
                            top,
                            width,
                            height));
                        continue;

                    // Every source and display coordinate must be present. A single missing value
                    // loses the whole magnify entry.
                    case "magnify"
                        when annotation.SourceLeft is double sourceLeft &&
                             annotation.SourceTop is double sourceTop &&
                             annotation.SourceWidth is double sourceWidth &&
                             annotation.SourceHeight is double sourceHeight &&
                             annotation.DisplayLeft is double displayLeft &&
                             annotation.DisplayTop is double displayTop &&
                             annotation.DisplayWidth is double displayWidth &&
                             annotation.DisplayHeight is double displayHeight:
                        restored.Add(new MagnifyAnnotation(
                            style,
                            sourceLeft,
                            sourceTop,
                            sourceWidth,
                            sourceHeight,
                            displayLeft,
                            displayTop,
                            displayWidth,
                            displayHeight));
                        continue;

                    // Matched by tag alone against the same fields rectangle uses. The pattern
                    // variables have distinct names because every case shares one switch scope.
                    case "spotlight"
                        when annotation.Left is double spotLeft &&
                             annotation.Top is double spotTop &&
                             annotation.Width is double spotWidth &&
                             annotation.Height is double spotHeight:
                        restored.Add(new SpotlightAnnotation(
                            style,
                            spotLeft,
                            spotTop,
                            spotWidth,
                            spotHeight));
                        continue;

                    // The four saved coordinates are rebuilt into the start and end points.
                    case "arrow"
                        when annotation.StartX is double startX &&
                             annotation.StartY is double startY &&
                             annotation.EndX is double endX &&
                             annotation.EndY is double endY:
                        restored.Add(new ArrowAnnotation(
                            style,
                            new Point(startX, startY),
                            new Point(endX, endY)));
                        continue;

                    // Missing text becomes an empty string rather than blocking the restore, and
                    // the variant falls back through TryParseCalloutVariant.
                    case "callout"
                        when annotation.Left is double calloutLeft &&
                             annotation.Top is double calloutTop &&
                             annotation.Width is double calloutWidth &&
                             annotation.Height is double calloutHeight:
                        restored.Add(new CalloutAnnotation(
                            style,
                            calloutLeft,
                            calloutTop,
                            calloutWidth,
                            calloutHeight,
                            annotation.Text ?? string.Empty,
                            TryParseCalloutVariant(annotation.CalloutVariant)));
                        continue;

                    case "text"
                        when annotation.Left is double textLeft &&
                             annotation.Top is double textTop &&
                             annotation.Width is double textWidth &&
                             annotation.Height is double textHeight:
                        restored.Add(new TextAnnotation(
                            style,
                            textLeft,
                            textTop,
                            textWidth,
                            textHeight,
                            annotation.Text ?? string.Empty));
                        continue;

                    // The constructor takes GlyphKey before the glyph text, so this argument order
                    // differs from the order the entry fields are written in Serialize.
                    // FontFamilyName is passed through even when it is null.
                    case "glyph-stamp"
                        when annotation.Left is double glyphLeft &&
                             annotation.Top is double glyphTop &&
                             annotation.Width is double glyphWidth &&
                             annotation.Height is double glyphHeight:
                        restored.Add(new GlyphStampAnnotation(
                            style,
                            glyphLeft,
                            glyphTop,
                            glyphWidth,
                            glyphHeight,
                            annotation.GlyphKey ?? string.Empty,
                            annotation.Text ?? string.Empty,
                            annotation.FontFamilyName));
                        continue;

                    // The marker number must be present as an int alongside the position and size.
                    case "numbered-step"
                        when annotation.Left is double stepLeft &&
                             annotation.Top is double stepTop &&
                             annotation.Size is double stepSize &&
                             annotation.Number is int stepNumber:
                        restored.Add(new NumberedStepAnnotation(
                            style,
                            stepLeft,
                            stepTop,
                            stepSize,
                            stepNumber,
                            TryParseStepMarkerVariant(annotation.StepMarkerVariant)));
                        continue;

                    // PixelBlockSize is optional here, and a missing value becomes 10.
                    case "redaction"
                        when annotation.Left is double redactionLeft &&
                             annotation.Top is double redactionTop &&
                             annotation.Width is double redactionWidth &&
                             annotation.Height is double redactionHeight:
                        restored.Add(new RedactionAnnotation(
                            style,
                            redactionLeft,
                            redactionTop,
                            redactionWidth,
                            redactionHeight,
                            annotation.PixelBlockSize ?? 10));
                        continue;

                    // Requires the four bounds and both pixel dimensions. Even when these all
                    // match, the entry is still dropped by the check below if it has no runs.
                    case "flood-fill"
                        when annotation.Left is double maskLeft &&
                             annotation.Top is double maskTop &&
                             annotation.Width is double maskWidth &&
                             annotation.Height is double maskHeight &&
                             annotation.PixelWidth is int pixelWidth &&
                             annotation.PixelHeight is int pixelHeight:
                        if (annotation.FloodFillRuns is { Count: > 0 } maskRuns)
                        {
                            // The runs are copied unchanged into a new array, mirroring the copy
                            // made in Serialize.
                            restored.Add(new FloodFillAnnotation(
                                style,
                                maskLeft,
                                maskTop,
                                maskWidth,
                                maskHeight,
                                pixelWidth,
                                pixelHeight,
                                maskRuns.Select(
                                    static run => new FloodFillRun(
                                        run.Y, run.StartX, run.Length)).ToArray()));
                        }
                        // Reached whether or not a mask was added, so an empty-run flood fill
                        // simply disappears.
                        continue;
                }
            }
            catch (Exception ex)
            {
                // The failed entry is skipped and the loop moves on to the next one. Only
                // exceptions are logged here, not entries that failed a guard.
                RunLog.Error(
                    nameof(StillCaptureProjectAnnotationCodec),
                    "Restoring one persisted project annotation failed.",
                    ex);
            }
        }

        // Holds only the entries that were restored successfully, in their original relative
        // order.
        return restored;
    }

    /// <summary>
    /// Copies every style field. Colors become "#AARRGGBB" text, and a null fill color stays null
    /// instead of being formatted.
    /// </summary>
    private static StillCaptureProjectAnnotationStyleEntry SerializeStyle(
        AnnotationStyle style)
    {
        // The dash array is copied to a fresh array, and the redaction kind is written as its enum
        // name, or null when none is set.
        return new StillCaptureProjectAnnotationStyleEntry(
            style.Key,
            style.Label,
            style.FamilyKey,
            style.FamilyLabel,
            style.ShortLabel,
            style.Description,
            style.IsCustom,
            FormatColor(style.StrokeColor),
            style.StrokeThickness,
            style.StrokeOpacity,
            style.FillColor is { } fill ? FormatColor(fill) : null,
            style.FillOpacity,
            style.StrokeDashArray.ToArray(),
            style.RedactionEffectKind?.ToString(),
            style.RedactionEffectStrength);
    }

    /// <summary>
    /// The AnnotationStyle constructor takes its arguments in a different order from the entry, so
    /// a reordering here must follow the constructor's positional parameters.
    /// </summary>
    private static AnnotationStyle DeserializeStyle(
        StillCaptureProjectAnnotationStyleEntry style)
    {
        // A bad stroke color throws from ParseColor. A blank fill becomes null, a null dash array
        // becomes empty, and an unknown redaction kind becomes null.
        return new AnnotationStyle(
            style.Key,
            style.Label,
            ParseColor(style.StrokeColor),
            style.StrokeThickness,
            string.IsNullOrWhiteSpace(style.FillColor)
                ? null
                : ParseColor(style.FillColor),
            style.FillOpacity,
            style.StrokeDashArray ?? Array.Empty<double>(),
            style.StrokeOpacity,
            style.FamilyKey,
            style.FamilyLabel,
            style.ShortLabel,
            style.Description,
            style.IsCustom,
            TryParseRedactionEffectKind(style.RedactionEffectKind),
            style.RedactionEffectStrength);
    }

    /// <summary>
    /// Writes alpha first, then the channels as two-digit uppercase hex. For example, opaque red
    /// (A=255, R=255, G=0, B=0) gives "#FFFF0000".
    /// </summary>
    private static string FormatColor(Color color) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}");

    /// <summary>
    /// Accepts only a nine-character "#AARRGGBB" string, so a six-digit "#RRGGBB" form is rejected.
    /// For example, "#80FF0000" gives A=128, R=255, G=0 and B=0.
    /// </summary>
    private static Color ParseColor(string value)
    {
        // Blank or wrongly shaped text throws, and the Deserialize catch turns this into a skipped
        // entry.
        if (string.IsNullOrWhiteSpace(value) || value.Length != 9 || value[0] != '#')
        {
            throw new InvalidOperationException("A persisted annotation color is invalid.");
        }

        // Each two-character pair is parsed as hex. A non-hex character makes byte.Parse throw a
        // FormatException, which Deserialize also catches.
        return Color.FromArgb(
            byte.Parse(value.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(value.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(value.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(value.AsSpan(7, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns null for missing or unknown names and matches names without regard to case. Numeric
    /// text also parses, because Enum.TryParse accepts it.
    /// </summary>
    private static RedactionEffectKind? TryParseRedactionEffectKind(string? value) =>
        Enum.TryParse(value, ignoreCase: true, out RedactionEffectKind parsed)
            ? parsed
            : null;

    /// <summary>Unknown or missing variants fall back to the default box.</summary>
    private static CalloutVariant TryParseCalloutVariant(string? value) =>
        Enum.TryParse(value, ignoreCase: true, out CalloutVariant parsed)
            ? parsed
            : CalloutVariant.Box;

    /// <summary>Unknown or missing variants fall back to the default number marker.</summary>
    private static StepMarkerVariant TryParseStepMarkerVariant(string? value) =>
        Enum.TryParse(value, ignoreCase: true, out StepMarkerVariant parsed)
            ? parsed
            : StepMarkerVariant.Number;
}
