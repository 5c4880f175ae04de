using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dallario.Models;

/// <summary>
/// Immutable run-length-encoded selection captured by the inside-selection flood-fill tool.
/// </summary>
/// <param name="Y">The zero-based source image row.</param>
/// <param name="StartX">The zero-based inclusive source image column where the run begins.</param>
/// <param name="Length">The number of contiguous source image pixels in the run.</param>
public readonly record struct FloodFillRun(int Y, int StartX, int Length)
{
    /// <summary>
    /// Gets whether the run has non-negative coordinates and a non-empty horizontal span.
    /// </summary>
    public bool IsValid => Y >= 0 && StartX >= 0 && Length > 0;
}

/// <summary>
/// Annotation whose renderer and persistence payload are one exact bitmask derived from source pixels.
/// </summary>
public sealed class FloodFillAnnotation : AnnotationElement
{
    /// <summary>
    /// Fallback opacity range used when no fill color is set, so a stroke-colored mask stays
    /// translucent over the capture instead of hiding it.
    /// </summary>
    private const double MinimumFallbackFillOpacity = 0.18;
    private const double MaximumFallbackFillOpacity = 0.32;

    /// <summary>
    /// Runs grouped by row and sorted by StartX, so hit testing scans only the runs on one source
    /// row.
    /// </summary>
    private readonly IReadOnlyDictionary<int, IReadOnlyList<FloodFillRun>> _runsByRow;

    /// <summary>
    /// Initializes a new flood-fill annotation from source-pixel runs and the source dimensions.
    /// </summary>
    /// <remarks>
    /// The <paramref name="width"/> and <paramref name="height"/> describe the annotation's current canvas bounds,
    /// while <paramref name="pixelWidth"/> and <paramref name="pixelHeight"/> describe the source buffer that the runs
    /// index. This keeps editing control points scale-friendly while preserving an exact raster contract for archival.
    /// </remarks>
    /// <param name="style">The persisted color, weight, and opacity settings.</param>
    /// <param name="left">The X origin on the editing canvas.</param>
    /// <param name="top">The Y origin on the editing canvas.</param>
    /// <param name="width">The displayed width on the editing canvas.</param>
    /// <param name="height">The displayed height on the editing canvas.</param>
    /// <param name="pixelWidth">The source buffer width that the run coordinates occupy.</param>
    /// <param name="pixelHeight">The source buffer height that the run coordinates occupy.</param>
    /// <param name="runs">The source-pixel spans that define the actual mask.</param>
    public FloodFillAnnotation(
        AnnotationStyle style,
        double left,
        double top,
        double width,
        double height,
        int pixelWidth,
        int pixelHeight,
        IReadOnlyList<FloodFillRun> runs)
        : base(style)
    {
        if (width <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (height <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }

        if (pixelWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelWidth));
        }

        if (pixelHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelHeight));
        }

        ArgumentNullException.ThrowIfNull(runs);

        // An empty mask or one with a negative coordinate or zero length is rejected here, so
        // every later loop can index the pixel buffer without checks.
        if (runs.Count == 0 || runs.Any(run => !run.IsValid))
        {
            throw new ArgumentException("Flood-fill annotations require at least one valid fill run.", nameof(runs));
        }

        // Run ends are exclusive: a run with StartX 8 and Length 2 in a 10-pixel-wide buffer
        // covers columns 8 and 9 and passes, while Length 3 fails.
        if (runs.Any(run => run.Y >= pixelHeight || run.StartX + run.Length > pixelWidth))
        {
            throw new ArgumentException("One or more flood-fill runs exceed the declared pixel bounds.", nameof(runs));
        }

        Left = left;
        Top = top;
        Width = width;
        Height = height;
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        // Copied to an array so later changes to the caller's list cannot change the mask after
        // the preview and row index are built from it.
        Runs = runs.ToArray();
        // The preview is built from Runs and PixelWidth/PixelHeight, so those must be assigned
        // before this call.
        PreviewImage = CreatePreviewImage();
        _runsByRow = BuildRunsByRow(Runs);
    }

    /// <summary>
    /// Gets the left edge of the current editing bounds.
    /// </summary>
    public double Left { get; }

    /// <summary>
    /// Gets the top edge of the current editing bounds.
    /// </summary>
    public double Top { get; }

    /// <summary>
    /// Gets the current editing width.
    /// </summary>
    public double Width { get; }

    /// <summary>
    /// Gets the current editing height.
    /// </summary>
    public double Height { get; }

    /// <summary>
    /// Gets the source buffer width that the run coordinates target.
    /// </summary>
    public int PixelWidth { get; }

    /// <summary>
    /// Gets the source buffer height that the run coordinates target.
    /// </summary>
    public int PixelHeight { get; }

    /// <summary>
    /// Gets the authoritative source-pixel mask.
    /// </summary>
    public IReadOnlyList<FloodFillRun> Runs { get; }

    /// <summary>
    /// Gets the current editing rectangle.
    /// </summary>
    public Rect Bounds => new(Left, Top, Width, Height);

    /// <summary>
    /// Gets the transparent full-fidelity raster preview shown on the canvas.
    /// </summary>
    public BitmapSource PreviewImage { get; }

    /// <summary>
    /// Gets whether the drawing point resolves to a filled source pixel.
    /// </summary>
    /// <param name="point">The point in canvas coordinates.</param>
    /// <returns><see langword="true"/> when the mapped source pixel is part of the exact bitmask.</returns>
    public bool Contains(Point point)
    {
        if (!Bounds.Contains(point))
        {
            return false;
        }

        var x = point.X - Left;
        var y = point.Y - Top;
        // Bounds.Contains already covers these cases; this repeats them so the divisions below
        // never use a zero or negative size.
        if (x < 0d || y < 0d || Width <= 0d || Height <= 0d)
        {
            return false;
        }

        // Scales the canvas offset into source pixels. With Width 200 and PixelWidth 100, x 51
        // maps to column 25. The clamp keeps a point on the right or bottom edge, where the scaled
        // value reaches PixelWidth, on the last pixel.
        var pixelX = Math.Clamp((int)Math.Floor(x * PixelWidth / Width), 0, PixelWidth - 1);
        var pixelY = Math.Clamp((int)Math.Floor(y * PixelHeight / Height), 0, PixelHeight - 1);
        if (!_runsByRow.TryGetValue(pixelY, out var rowRuns))
        {
            return false;
        }

        // A pixel is filled when it falls in the half-open span [StartX, StartX + Length) of any
        // run on its row.
        return rowRuns.Any(run => pixelX >= run.StartX && pixelX < run.StartX + run.Length);
    }

    private BitmapSource CreatePreviewImage()
    {
        // With no fill color the stroke color is used, and its stroke opacity is scaled by 0.28
        // and kept between 0.18 and 0.32. Stroke opacity 1.0 gives 0.28.
        var fillColor = Style.FillColor ?? Style.StrokeColor;
        // An explicit fill with zero or negative opacity still gets the minimum, so the mask never
        // becomes invisible.
        var opacity = Style.FillColor is null
            ? Math.Clamp(Style.StrokeOpacity * 0.28d, MinimumFallbackFillOpacity, MaximumFallbackFillOpacity)
            : Style.FillOpacity <= 0d
                ? MinimumFallbackFillOpacity
                : Style.FillOpacity;
        // Opacity 0.28 gives 71.4, which rounds to alpha 71. The clamp keeps opacities outside 0
        // to 1 within the byte range.
        var alpha = (byte)Math.Clamp((int)Math.Round(opacity * 255d, MidpointRounding.AwayFromZero), 0, 255);
        // Four bytes per pixel for Pbgra32, in blue, green, red, alpha order.
        var stride = PixelWidth * 4;
        // Pixels outside every run stay all zero, which is fully transparent in premultiplied
        // format.
        var pixels = new byte[PixelHeight * stride];

        foreach (var run in Runs)
        {
            var rowStart = run.Y * stride;
            for (var offset = 0; offset < run.Length; offset++)
            {
                var pixelIndex = rowStart + ((run.StartX + offset) * 4);
                // WPF Pbgra32 expects premultiplied alpha. The color channels are therefore scaled by the opacity.
                pixels[pixelIndex] = (byte)(fillColor.B * alpha / 255);
                // Red 200 at alpha 71 stores 200 * 71 / 255 = 55, using integer division.
                pixels[pixelIndex + 1] = (byte)(fillColor.G * alpha / 255);
                pixels[pixelIndex + 2] = (byte)(fillColor.R * alpha / 255);
                pixels[pixelIndex + 3] = alpha;
            }
        }

        var bitmap = BitmapSource.Create(PixelWidth, PixelHeight, 96d, 96d, PixelFormats.Pbgra32, null, pixels, stride);
        // Freezing makes the bitmap read-only so it can be shared across threads and cannot be
        // changed through this property.
        bitmap.Freeze();
        return bitmap;
    }

    private static IReadOnlyDictionary<int, IReadOnlyList<FloodFillRun>> BuildRunsByRow(IReadOnlyList<FloodFillRun> runs)
    {
        return runs
            .GroupBy(static run => run.Y)
            .ToDictionary(
                static group => group.Key,
                static group => (IReadOnlyList<FloodFillRun>)group.OrderBy(static run => run.StartX).ToArray());
    }
}
