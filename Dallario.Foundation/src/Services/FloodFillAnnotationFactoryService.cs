/*
 * Builds a FloodFillAnnotation covering the pixels connected to a seed point whose color is close
 * to the seed's color. TryCreate maps the logical seed point onto device pixels, converts the
 * bitmap to Pbgra32 and copies its bytes. FloodFill then grows the region with a scanline queue,
 * helped by EnqueueAdjacentRuns and Matches. The resulting horizontal runs are shifted so they
 * start at the region's top-left, and the bounding box is converted back to logical units. A
 * visited array shared by the helpers ensures each pixel joins at most one run.
 */
using Dallario.Models;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dallario.Services;

/// <summary>
/// Builds a region annotation from the color connected to a committed seed point.
/// </summary>
public sealed class FloodFillAnnotationFactoryService
{
    /// <summary>
    /// The tolerance is the largest per-channel byte difference still counted as the same color.
    /// </summary>
    public const int DefaultTolerance = 28;

    public FloodFillAnnotation? TryCreate(
        BitmapSource sourceImage,
        Point logicalSeedPoint,
        AnnotationStyle style,
        int tolerance = DefaultTolerance)
    {
        ArgumentNullException.ThrowIfNull(sourceImage);
        ArgumentNullException.ThrowIfNull(style);

        if (sourceImage.PixelWidth <= 0 || sourceImage.PixelHeight <= 0 ||
            sourceImage.Width <= 0 || sourceImage.Height <= 0)
        {
            return null;
        }

        var pixelSource = EnsurePbgra32(sourceImage);
        var pixelWidth = pixelSource.PixelWidth;
        var pixelHeight = pixelSource.PixelHeight;
        // Width and Height are logical sizes, so these ratios convert logical units to pixels. For
        // example, 200 px over 100 units gives 2, and the seed (10.6, 3) maps to pixel (21, 6).
        var scaleX = pixelWidth / sourceImage.Width;
        var scaleY = pixelHeight / sourceImage.Height;
        var seedX = (int)Math.Floor(logicalSeedPoint.X * scaleX);
        var seedY = (int)Math.Floor(logicalSeedPoint.Y * scaleY);
        if (seedX < 0 || seedY < 0 || seedX >= pixelWidth || seedY >= pixelHeight)
        {
            return null;
        }

        // Pbgra32 uses 4 bytes per pixel, and this buffer is copied with no row padding.
        var stride = pixelWidth * 4;
        var pixels = new byte[pixelHeight * stride];
        pixelSource.CopyPixels(pixels, stride, 0);

        // Clamping to 0–255 matches the byte range. At 0 only exact matches fill, and at 255 the
        // whole connected image fills.
        var clampedTolerance = Math.Clamp(tolerance, 0, 255);
        var visited = new bool[pixelWidth * pixelHeight];
        var pixelRuns = FloodFill(pixels, pixelWidth, pixelHeight, stride, seedX, seedY, clampedTolerance, visited);
        if (pixelRuns.Count == 0)
        {
            return null;
        }

        // The run with the largest StartX + Length - 1 gives the right edge. For example, a run
        // starting at 5 with length 3 ends at 7.
        var minX = pixelRuns.Min(static run => run.StartX);
        var minY = pixelRuns.Min(static run => run.Y);
        var maxX = pixelRuns.Max(static run => run.StartX + run.Length - 1);
        var maxY = pixelRuns.Max(static run => run.Y);
        var localRuns = pixelRuns
            .Select(run => new FloodFillRun(run.Y - minY, run.StartX - minX, run.Length))
            .ToArray();

        // This is the logical size of one pixel, the inverse of scaleX and scaleY. For example,
        // 100 units over 200 px gives 0.5.
        var logicalWidth = sourceImage.Width / pixelWidth;
        var logicalHeight = sourceImage.Height / pixelHeight;
        return new FloodFillAnnotation(
            style,
            minX * logicalWidth,
            minY * logicalHeight,
            (maxX - minX + 1) * logicalWidth,
            (maxY - minY + 1) * logicalHeight,
            maxX - minX + 1,
            maxY - minY + 1,
            localRuns);
    }

    /// <summary>
    /// This is a scanline fill. Each dequeued point grows into the widest matching unvisited span
    /// on its row, and one point per matching span in the rows above and below is queued.
    /// </summary>
    private static List<FloodFillRun> FloodFill(
        byte[] pixels,
        int pixelWidth,
        int pixelHeight,
        int stride,
        int seedX,
        int seedY,
        int tolerance,
        bool[] visited)
    {
        // Every pixel is compared with the seed's color rather than with its neighbour's, so a
        // gradual gradient cannot drift far from the seed.
        var seedOffset = seedY * stride + seedX * 4;
        var targetBlue = pixels[seedOffset];
        var targetGreen = pixels[seedOffset + 1];
        var targetRed = pixels[seedOffset + 2];
        var targetAlpha = pixels[seedOffset + 3];
        var pending = new Queue<(int X, int Y)>();
        var runs = new List<FloodFillRun>();

        pending.Enqueue((seedX, seedY));
        while (pending.Count > 0)
        {
            var (x, y) = pending.Dequeue();
            // Queued points can be visited by the time they are dequeued, because another run may
            // already have covered them. Such points are skipped.
            if (y < 0 || y >= pixelHeight)
            {
                continue;
            }

            var rowOffset = y * pixelWidth;
            if (x < 0 || x >= pixelWidth || visited[rowOffset + x])
            {
                continue;
            }

            var left = x;
            while (left > 0 &&
                   !visited[rowOffset + left - 1] &&
                   Matches(pixels, stride, left - 1, y, targetBlue, targetGreen, targetRed, targetAlpha, tolerance))
            {
                left--;
            }

            var right = x;
            while (right < pixelWidth - 1 &&
                   !visited[rowOffset + right + 1] &&
                   Matches(pixels, stride, right + 1, y, targetBlue, targetGreen, targetRed, targetAlpha, tolerance))
            {
                right++;
            }

            // Marking the span visited before scanning the neighbouring rows keeps those scans
            // from queueing pixels of this same span again.
            for (var fillX = left; fillX <= right; fillX++)
            {
                visited[rowOffset + fillX] = true;
            }

            runs.Add(new FloodFillRun(y, left, right - left + 1));
            EnqueueAdjacentRuns(
                pixels,
                pixelWidth,
                pixelHeight,
                stride,
                left,
                right,
                y - 1,
                targetBlue,
                targetGreen,
                targetRed,
                targetAlpha,
                tolerance,
                visited,
                pending);
            EnqueueAdjacentRuns(
                pixels,
                pixelWidth,
                pixelHeight,
                stride,
                left,
                right,
                y + 1,
                targetBlue,
                targetGreen,
                targetRed,
                targetAlpha,
                tolerance,
                visited,
                pending);
        }

        return runs;
    }

    /// <summary>
    /// Queues only the first pixel of each maximal matching, unvisited segment inside [left,
    /// right]. When that point is expanded later, its run may extend beyond these bounds.
    /// </summary>
    private static void EnqueueAdjacentRuns(
        byte[] pixels,
        int pixelWidth,
        int pixelHeight,
        int stride,
        int left,
        int right,
        int row,
        byte targetBlue,
        byte targetGreen,
        byte targetRed,
        byte targetAlpha,
        int tolerance,
        bool[] visited,
        Queue<(int X, int Y)> pending)
    {
        if (row < 0 || row >= pixelHeight)
        {
            return;
        }

        var rowOffset = row * pixelWidth;
        var x = left;
        while (x <= right)
        {
            if (visited[rowOffset + x] ||
                !Matches(pixels, stride, x, row, targetBlue, targetGreen, targetRed, targetAlpha, tolerance))
            {
                x++;
                continue;
            }

            pending.Enqueue((x, row));
            x++;
            while (x <= right && !visited[rowOffset + x] && Matches(
                       pixels,
                       stride,
                       x,
                       row,
                       targetBlue,
                       targetGreen,
                       targetRed,
                       targetAlpha,
                       tolerance))
            {
                x++;
            }
        }
    }

    /// <summary>
    /// All four premultiplied channels must be within the tolerance. For example, with tolerance 28
    /// and seed blue 100, blue values from 72 to 128 match.
    /// </summary>
    private static bool Matches(
        byte[] pixels,
        int stride,
        int x,
        int y,
        byte blue,
        byte green,
        byte red,
        byte alpha,
        int tolerance)
    {
        var offset = y * stride + x * 4;
        return Math.Abs(pixels[offset] - blue) <= tolerance &&
               Math.Abs(pixels[offset + 1] - green) <= tolerance &&
               Math.Abs(pixels[offset + 2] - red) <= tolerance &&
               Math.Abs(pixels[offset + 3] - alpha) <= tolerance;
    }

    /// <summary>
    /// Freezing the converted bitmap fixes its contents before CopyPixels reads them.
    /// </summary>
    private static BitmapSource EnsurePbgra32(BitmapSource sourceImage)
    {
        if (sourceImage.Format == PixelFormats.Pbgra32)
        {
            return sourceImage;
        }

        var converted = new FormatConvertedBitmap();
        converted.BeginInit();
        converted.Source = sourceImage;
        converted.DestinationFormat = PixelFormats.Pbgra32;
        converted.EndInit();
        converted.Freeze();
        return converted;
    }
}
