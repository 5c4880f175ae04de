/*
 * Crops the area that a magnify annotation refers to out of a bitmap, for use as a preview. Bounds
 * are given in logical units of 1/96 inch, clipped to the image's logical size, and then mapped to
 * a pixel rectangle. Null is returned whenever nothing is left to crop; otherwise the result is a
 * frozen CroppedBitmap.
 */
# nullable enable

using Dallario.Models;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Dallario.Services;

public sealed class MagnifyPreviewService
{
    public BitmapSource? CreatePreviewRegion(BitmapSource sourceImage, MagnifyAnnotation annotation)
    {
        ArgumentNullException.ThrowIfNull(sourceImage);
        ArgumentNullException.ThrowIfNull(annotation);
        return CreatePreviewRegion(sourceImage, annotation.SourceBounds);
    }

    public BitmapSource? CreatePreviewRegion(BitmapSource sourceImage, Rect logicalBounds)
    {
        ArgumentNullException.ThrowIfNull(sourceImage);
        if (sourceImage.PixelWidth <= 0 || sourceImage.PixelHeight <= 0)
        {
            return null;
        }

        // Without a usable Width, the logical size is derived from pixels and DPI: 1920 pixels at
        // 144 DPI gives 1920 * 96 / 144 = 1280.
        var logicalWidth = sourceImage.Width > 0
            ? sourceImage.Width
            : sourceImage.PixelWidth * 96d / ResolveDpi(sourceImage.DpiX);
        var logicalHeight = sourceImage.Height > 0
            ? sourceImage.Height
            : sourceImage.PixelHeight * 96d / ResolveDpi(sourceImage.DpiY);
        if (logicalWidth <= 0 || logicalHeight <= 0)
        {
            return null;
        }

        // Rect.Intersect yields Rect.Empty when the bounds lie wholly outside the image, which the
        // next check catches.
        var boundedBounds = Rect.Intersect(logicalBounds, new Rect(0, 0, logicalWidth, logicalHeight));
        if (boundedBounds.IsEmpty || boundedBounds.Width <= 0 || boundedBounds.Height <= 0)
        {
            return null;
        }

        var cropRect = ToPixelRect(sourceImage, boundedBounds, logicalWidth, logicalHeight);
        if (cropRect.Width <= 0 || cropRect.Height <= 0)
        {
            return null;
        }

        var preview = new CroppedBitmap(sourceImage, cropRect);
        preview.Freeze();
        return preview;
    }

    /// <summary>
    /// Left and top round down and right and bottom round up, so partly covered pixels are kept.
    /// The clamps keep the crop inside the image and at least one pixel wide. Example: 200 pixels
    /// over 100 logical units gives a scale of 2, and logical bounds from 10.3 to 20.2 map to
    /// pixels 20 to 41, a width of 21.
    /// </summary>
    private static Int32Rect ToPixelRect(BitmapSource sourceImage, Rect logicalBounds, double logicalWidth, double logicalHeight)
    {
        var scaleX = sourceImage.PixelWidth / logicalWidth;
        var scaleY = sourceImage.PixelHeight / logicalHeight;
        var left = Math.Max(0, Math.Min(sourceImage.PixelWidth - 1, (int)Math.Floor(logicalBounds.Left * scaleX)));
        var top = Math.Max(0, Math.Min(sourceImage.PixelHeight - 1, (int)Math.Floor(logicalBounds.Top * scaleY)));
        var right = Math.Max(left + 1, Math.Min(sourceImage.PixelWidth, (int)Math.Ceiling(logicalBounds.Right * scaleX)));
        var bottom = Math.Max(top + 1, Math.Min(sourceImage.PixelHeight, (int)Math.Ceiling(logicalBounds.Bottom * scaleY)));

        return new Int32Rect(left, top, right - left, bottom - top);
    }

    private static double ResolveDpi(double dpi)
    {
        // A DPI of zero or less is treated as 96, which makes pixels equal logical units.
        return dpi > 0 ? dpi : 96d;
    }
}
