/*
 * Builds what the magnifier shows for a cursor position: an up-to-15-pixel-square crop of the
 * snapshot around the cursor, a line with the rounded screen coordinates and the hex colour under
 * the cursor, and where to place the 148 by 178 panel on the overlay surface. The screen point is
 * shifted by the virtual-screen origin and clamped into the bitmap before any pixels are read.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Dallario;

internal sealed record OverlayMagnifierPresentation(BitmapSource PreviewImage, string PixelSummary, Point Position);

internal sealed class OverlayMagnifierPresentationService
{
    private const int SampleRadius = 7;
    private const double MagnifierWidth = 148;
    private const double MagnifierHeight = 178;

    public OverlayMagnifierPresentation Create(BitmapSource backgroundSnapshot, Int32Rect virtualScreenBounds, Point cursorScreenPoint, Point cursorSurfacePoint, Size surfaceSize)
    {
        ArgumentNullException.ThrowIfNull(backgroundSnapshot);
        // The single pixel read for the colour is clamped, so a cursor off the snapshot reads the
        // nearest edge pixel.
        var sourceRegion = new Int32Rect(
            Math.Clamp((int)Math.Round(cursorScreenPoint.X) - virtualScreenBounds.X, 0, Math.Max(0, backgroundSnapshot.PixelWidth - 1)),
            Math.Clamp((int)Math.Round(cursorScreenPoint.Y) - virtualScreenBounds.Y, 0, Math.Max(0, backgroundSnapshot.PixelHeight - 1)),
            1,
            1);
        var region = CreateSampleRegion(backgroundSnapshot, virtualScreenBounds, cursorScreenPoint);
        var preview = new CroppedBitmap(backgroundSnapshot, region);
        preview.Freeze();
        var pixel = new byte[4];
        backgroundSnapshot.CopyPixels(sourceRegion, pixel, 4, 0);
        // Bytes 2, 1 and 0 are red, green and blue for a BGRA layout; the coordinates shown are
        // the unclamped screen values.
        string pixelSummary = string.Create(CultureInfo.InvariantCulture, $"X {(int)Math.Round(cursorScreenPoint.X)}, Y {(int)Math.Round(cursorScreenPoint.Y)} · #{pixel[2]:X2}{pixel[1]:X2}{pixel[0]:X2}");
        var position = GetPosition(cursorSurfacePoint, surfaceSize);
        return new OverlayMagnifierPresentation(preview, pixelSummary, position);
    }

    private static Int32Rect CreateSampleRegion(BitmapSource backgroundSnapshot, Int32Rect virtualScreenBounds, Point cursorScreenPoint)
    {
        var localX = (int)Math.Round(cursorScreenPoint.X) - virtualScreenBounds.X;
        var localY = (int)Math.Round(cursorScreenPoint.Y) - virtualScreenBounds.Y;
        var maxX = Math.Max(0, backgroundSnapshot.PixelWidth - 1);
        var maxY = Math.Max(0, backgroundSnapshot.PixelHeight - 1);
        // Near an edge the window is shifted or cut rather than centred: localX 3 gives x 0 and
        // width 15, and in a 100-wide bitmap localX 98 gives x 91 and width 9.
        var x = Math.Clamp(localX - SampleRadius, 0, maxX);
        var y = Math.Clamp(localY - SampleRadius, 0, maxY);
        var width = Math.Min(15, backgroundSnapshot.PixelWidth - x);
        var height = Math.Min(15, backgroundSnapshot.PixelHeight - y);
        return new Int32Rect(x, y, Math.Max(1, width), Math.Max(1, height));
    }

    private static Point GetPosition(Point cursorSurfacePoint, Size surfaceSize)
    {
        double preferredX = cursorSurfacePoint.X + 24;
        double preferredY = cursorSurfacePoint.Y + 24;
        double maxX = Math.Max(16, surfaceSize.Width - MagnifierWidth - 16);
        double maxY = Math.Max(16, surfaceSize.Height - MagnifierHeight - 16);
        // The panel prefers 24 px right of and below the cursor and flips to the other side when
        // it would cross the 16 px margin: on a surface 800 wide, cursor x 700 exceeds maxX 636,
        // so x becomes 528.
        double x = preferredX <= maxX
            ? preferredX
            : Math.Max(16, cursorSurfacePoint.X - MagnifierWidth - 24);
        double y = preferredY <= maxY
            ? preferredY
            : Math.Max(16, cursorSurfacePoint.Y - MagnifierHeight - 24);
        return new Point(Math.Clamp(x, 16, maxX), Math.Clamp(y, 16, maxY));
    }
}
