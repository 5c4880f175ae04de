/*
 * Defines the data for timed motion annotations and for a magnify annotation that links a source
 * region to an enlarged display region. Duration options and annotation entries both refuse
 * visibility shorter than one second. A magnify annotation checks its sizes, stores both
 * rectangles, and works out the two connector endpoints once in its constructor, so the stored
 * points always match its immutable bounds.
 */
using System.Windows;

namespace Dallario.Models;

public sealed class MotionAnnotationDurationOption
{
    public MotionAnnotationDurationOption(double seconds, string label)
    {
        // Any value below one second is rejected, including zero and negative values; one second
        // exactly is accepted.
        if (seconds < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(seconds), "Motion annotation duration must be at least one second.");
        }

        if (string.IsNullOrWhiteSpace(label))
        {
            throw new ArgumentException("A duration label is required.", nameof(label));
        }

        Seconds = seconds;
        // The stored label is trimmed, so a label of " 5 s " is kept as "5 s".
        Label = label.Trim();
    }

    public double Seconds { get; }

    public string Label { get; }
}

public sealed class MotionAnnotationEntry
{
    public MotionAnnotationEntry(AnnotationElement annotation, double visibleDurationSeconds)
    {
        // Uses the same one-second minimum as the duration option, so any option's seconds can be
        // passed here.
        if (visibleDurationSeconds < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(visibleDurationSeconds), "Motion annotation visibility must last at least one second.");
        }

        Annotation = annotation ?? throw new ArgumentNullException(nameof(annotation));
        VisibleDurationSeconds = visibleDurationSeconds;
    }

    public AnnotationElement Annotation { get; }

    public double VisibleDurationSeconds { get; }
}

public sealed class MagnifyAnnotation : AnnotationElement
{
    public MagnifyAnnotation(
        AnnotationStyle style,
        double sourceLeft,
        double sourceTop,
        double sourceWidth,
        double sourceHeight,
        double displayLeft,
        double displayTop,
        double displayWidth,
        double displayHeight)
        : base(style)
    {
        // Only the widths and heights are checked; left and top positions may be negative, so a
        // region can start outside the visible origin.
        if (sourceWidth < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceWidth), "Source width cannot be negative.");
        }

        if (sourceHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceHeight), "Source height cannot be negative.");
        }

        if (displayWidth < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(displayWidth), "Display width cannot be negative.");
        }

        if (displayHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(displayHeight), "Display height cannot be negative.");
        }

        // Every coordinate must be assigned before the connector points are resolved, because
        // SourceBounds and DisplayBounds are built from these properties.
        SourceLeft = sourceLeft;
        SourceTop = sourceTop;
        SourceWidth = sourceWidth;
        SourceHeight = sourceHeight;
        DisplayLeft = displayLeft;
        DisplayTop = displayTop;
        DisplayWidth = displayWidth;
        DisplayHeight = displayHeight;
        (SourceConnectorPoint, DisplayConnectorPoint) = ResolveConnectorPoints(SourceBounds, DisplayBounds);
    }

    public double SourceLeft { get; }

    public double SourceTop { get; }

    public double SourceWidth { get; }

    public double SourceHeight { get; }

    public double DisplayLeft { get; }

    public double DisplayTop { get; }

    public double DisplayWidth { get; }

    public double DisplayHeight { get; }

    public Rect SourceBounds => new(SourceLeft, SourceTop, SourceWidth, SourceHeight);

    public Rect DisplayBounds => new(DisplayLeft, DisplayTop, DisplayWidth, DisplayHeight);

    public double SourceRight => SourceLeft + SourceWidth;

    public double SourceBottom => SourceTop + SourceHeight;

    public double DisplayRight => DisplayLeft + DisplayWidth;

    public double DisplayBottom => DisplayTop + DisplayHeight;

    public Point SourceConnectorPoint { get; }

    public Point DisplayConnectorPoint { get; }

    /// <summary>
    /// Tests sides in a fixed order: display to the right, then to the left, then below, then
    /// above, so a display that is both right of and below the source uses the right-side case.
    /// Example: source (0,0,10,10) and display (20,4,10,4) give source point (10,6) and display
    /// point (20,5).
    /// </summary>
    internal static (Point SourcePoint, Point DisplayPoint) ResolveConnectorPoints(Rect sourceBounds, Rect displayBounds)
    {
        if (displayBounds.Left >= sourceBounds.Right)
        {
            // Each endpoint takes the other rectangle's centre on the shared axis, clamped to its
            // own edge, so the connector stays short and level when the rectangles overlap on that
            // axis.
            var sourceY = Clamp(displayBounds.Top + (displayBounds.Height / 2), sourceBounds.Top, sourceBounds.Bottom);
            var displayY = Clamp(sourceBounds.Top + (sourceBounds.Height / 2), displayBounds.Top, displayBounds.Bottom);
            return (new Point(sourceBounds.Right, sourceY), new Point(displayBounds.Left, displayY));
        }

        if (displayBounds.Right <= sourceBounds.Left)
        {
            var sourceY = Clamp(displayBounds.Top + (displayBounds.Height / 2), sourceBounds.Top, sourceBounds.Bottom);
            var displayY = Clamp(sourceBounds.Top + (sourceBounds.Height / 2), displayBounds.Top, displayBounds.Bottom);
            return (new Point(sourceBounds.Left, sourceY), new Point(displayBounds.Right, displayY));
        }

        if (displayBounds.Top >= sourceBounds.Bottom)
        {
            var sourceX = Clamp(displayBounds.Left + (displayBounds.Width / 2), sourceBounds.Left, sourceBounds.Right);
            var displayX = Clamp(sourceBounds.Left + (sourceBounds.Width / 2), displayBounds.Left, displayBounds.Right);
            return (new Point(sourceX, sourceBounds.Bottom), new Point(displayX, displayBounds.Top));
        }

        if (displayBounds.Bottom <= sourceBounds.Top)
        {
            var sourceX = Clamp(displayBounds.Left + (displayBounds.Width / 2), sourceBounds.Left, sourceBounds.Right);
            var displayX = Clamp(sourceBounds.Left + (sourceBounds.Width / 2), displayBounds.Left, displayBounds.Right);
            return (new Point(sourceX, sourceBounds.Top), new Point(displayX, displayBounds.Bottom));
        }

        // When the rectangles overlap, no side is free, so the line simply joins the two centres.
        return (
            new Point(sourceBounds.Left + (sourceBounds.Width / 2), sourceBounds.Top + (sourceBounds.Height / 2)),
            new Point(displayBounds.Left + (displayBounds.Width / 2), displayBounds.Top + (displayBounds.Height / 2)));
    }

    private static double Clamp(double value, double minimum, double maximum)
    {
        // When the range is inverted, the lower bound is returned instead of passing an inverted
        // range to Math.Max and Math.Min.
        if (maximum < minimum)
        {
            return minimum;
        }

        return Math.Max(minimum, Math.Min(maximum, value));
    }
}
