/*
 * Crops the visible image to a selection given in surface coordinates and returns a frozen bitmap
 * for the clipboard. HasRenderableSelection is the gate that CreateSelectionImage enforces. The
 * private converter scales the selection from device-independent units to pixels and clamps it
 * inside the image.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Dallario;

internal sealed class EditorClipboardImageService
{
    public bool HasRenderableSelection(Rect surfaceSelection)
    {
        // Zero, negative and sub-unit widths or heights all fail this check.
        return surfaceSelection.Width >= 1d && surfaceSelection.Height >= 1d;
    }

    public BitmapSource CreateSelectionImage(BitmapSource visibleImage, Rect surfaceSelection)
    {
        ArgumentNullException.ThrowIfNull(visibleImage);

        if (!HasRenderableSelection(surfaceSelection))
        {
            throw new ArgumentOutOfRangeException(nameof(surfaceSelection), "A clipboard selection must be at least 1 x 1 logical pixels.");
        }

        var pixelRect = ConvertSurfaceSelectionToPixelRect(visibleImage, surfaceSelection);
        var croppedBitmap = new CroppedBitmap(visibleImage, pixelRect);
        // Freezing makes the bitmap immutable, so it can be read from other threads.
        croppedBitmap.Freeze();
        return croppedBitmap;
    }

    private static Int32Rect ConvertSurfaceSelectionToPixelRect(BitmapSource sourceImage, Rect surfaceSelection)
    {
        // The scale is pixels per surface unit, and Math.Max guards against dividing by zero or by
        // a fraction. For example, PixelWidth 200 with Width 100 gives a scale of 2.
        var xScale = sourceImage.PixelWidth / Math.Max(1d, sourceImage.Width);
        var yScale = sourceImage.PixelHeight / Math.Max(1d, sourceImage.Height);

        // Flooring the start and ceiling the end includes any pixel the selection partly covers.
        // For example, Left 10.3 and Right 20.2 at scale 2 give pixels 20 to 41. The clamps keep
        // the start inside the image and at least one pixel before the end.
        var left = Math.Clamp((int)Math.Floor(surfaceSelection.Left * xScale), 0, Math.Max(0, sourceImage.PixelWidth - 1));
        var top = Math.Clamp((int)Math.Floor(surfaceSelection.Top * yScale), 0, Math.Max(0, sourceImage.PixelHeight - 1));
        var right = Math.Clamp((int)Math.Ceiling(surfaceSelection.Right * xScale), left + 1, sourceImage.PixelWidth);
        var bottom = Math.Clamp((int)Math.Ceiling(surfaceSelection.Bottom * yScale), top + 1, sourceImage.PixelHeight);

        return new Int32Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }
}
