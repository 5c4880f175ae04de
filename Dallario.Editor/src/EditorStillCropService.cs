/*
 * Builds and applies rectangular crops of a still image shown on an editor surface. Selections are
 * kept in surface (logical) units: they are made from two drag points, clamped to the surface, or
 * created as a default inset rectangle. They are then checked for a minimum size and for actually
 * trimming something. CreateDerivedStill converts the selection to pixels using the image's
 * pixel-to-logical ratio, crops the bitmap and returns a new snapshot whose bounds are offset by
 * the source snapshot's bounds.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Dallario.Models;
using Point = System.Windows.Point;

namespace Dallario;

internal sealed class EditorStillCropService
{
    /// <summary>
    /// Minimum crop width and height in logical units; default insets are also capped so that at
    /// least this much remains.
    /// </summary>
    private const double MinimumCropDimension = 8;
    /// <summary>
    /// The default selection is inset by 10% of each dimension on every side.
    /// </summary>
    private const double DefaultInsetFraction = 0.1;

    public Rect NormalizeSurfaceSelection(Point startPoint, Point endPoint, double surfaceWidth, double surfaceHeight)
    {
        // The result does not depend on drag direction: dragging from (100,50) to (20,80) yields
        // the rect from (20,50) to (100,80), and points outside the surface are pulled to its
        // edges.
        var left = Math.Clamp(Math.Min(startPoint.X, endPoint.X), 0, surfaceWidth);
        var top = Math.Clamp(Math.Min(startPoint.Y, endPoint.Y), 0, surfaceHeight);
        var right = Math.Clamp(Math.Max(startPoint.X, endPoint.X), 0, surfaceWidth);
        var bottom = Math.Clamp(Math.Max(startPoint.Y, endPoint.Y), 0, surfaceHeight);

        return new Rect(new Point(left, top), new Point(right, bottom));
    }

    public Rect ClampSurfaceSelection(Rect selection, double surfaceWidth, double surfaceHeight)
    {
        // A surface with zero or negative size has no valid area, so Rect.Empty is returned.
        if (surfaceWidth <= 0 || surfaceHeight <= 0)
        {
            return Rect.Empty;
        }

        var left = Math.Clamp(selection.Left, 0, surfaceWidth);
        var top = Math.Clamp(selection.Top, 0, surfaceHeight);
        var right = Math.Clamp(selection.Right, 0, surfaceWidth);
        var bottom = Math.Clamp(selection.Bottom, 0, surfaceHeight);

        return new Rect(new Point(left, top), new Point(right, bottom));
    }

    public Rect CreateDefaultSurfaceSelection(double surfaceWidth, double surfaceHeight)
    {
        if (surfaceWidth <= 0 || surfaceHeight <= 0)
        {
            return Rect.Empty;
        }

        // Example: a 200 x 100 surface gives insets 20 and 10, so the default selection is (20,
        // 10, 160, 80).
        var horizontalInset = ResolveDefaultInset(surfaceWidth);
        var verticalInset = ResolveDefaultInset(surfaceHeight);
        var width = Math.Max(0, surfaceWidth - (horizontalInset * 2));
        var height = Math.Max(0, surfaceHeight - (verticalInset * 2));

        return ClampSurfaceSelection(
            new Rect(horizontalInset, verticalInset, width, height),
            surfaceWidth,
            surfaceHeight);
    }

    public bool IsMeaningfulSelection(Rect selection)
        => selection.Width >= MinimumCropDimension && selection.Height >= MinimumCropDimension;

    public bool CanApply(Rect selection, double surfaceWidth, double surfaceHeight)
    {
        if (!IsMeaningfulSelection(selection))
        {
            return false;
        }

        // The 0.5 tolerance treats a selection that spans the whole surface to within half a unit
        // as no crop: on 200 x 100, (0.3, 0.2)-(199.8, 99.9) returns false.
        return selection.Left > 0.5 ||
               selection.Top > 0.5 ||
               selection.Right < surfaceWidth - 0.5 ||
               selection.Bottom < surfaceHeight - 0.5;
    }

    public CaptureSnapshot CreateDerivedStill(
        CaptureSnapshot sourceSnapshot,
        BitmapSource visibleImage,
        Rect surfaceSelection,
        DateTimeOffset capturedAt)
    {
        ArgumentNullException.ThrowIfNull(sourceSnapshot);
        ArgumentNullException.ThrowIfNull(visibleImage);

        // Too small a selection is an error here rather than a silent no-op, so callers should
        // check IsMeaningfulSelection or CanApply first.
        if (!IsMeaningfulSelection(surfaceSelection))
        {
            throw new ArgumentOutOfRangeException(
                nameof(surfaceSelection),
                $"Crop selection must be at least {MinimumCropDimension} x {MinimumCropDimension} logical pixels.");
        }

        var pixelRect = ConvertSurfaceSelectionToPixelRect(visibleImage, surfaceSelection);
        var croppedImage = new CroppedBitmap(visibleImage, pixelRect);
        // Freezing makes the cropped bitmap immutable, so it can be used from threads other than
        // the one that created it.
        croppedImage.Freeze();

        // The new bounds are the source bounds shifted by the crop origin: source X 100 plus crop
        // X 40 gives 140, with the crop's own width and height.
        var boundsRect = new System.Windows.Int32Rect(
            sourceSnapshot.Bounds.X + pixelRect.X,
            sourceSnapshot.Bounds.Y + pixelRect.Y,
            pixelRect.Width,
            pixelRect.Height);

        // The mode and context metadata are carried over from the source, while the timestamp
        // comes from the caller.
        return new CaptureSnapshot(
            croppedImage,
            sourceSnapshot.Mode,
            boundsRect,
            capturedAt,
            sourceSnapshot.ContextMetadata);
    }

    private static double ResolveDefaultInset(double surfaceDimension)
    {
        // Dimensions of 8 or less get no inset, so a small surface is selected whole.
        if (surfaceDimension <= MinimumCropDimension)
        {
            return 0;
        }

        // At least 1 unit, but capped at (dimension - 8) / 2 so the remainder stays 8: a dimension
        // of 9 gives preferred 1, cap 0.5, inset 0.5.
        var preferredInset = Math.Max(
            1,
            Math.Round(surfaceDimension * DefaultInsetFraction, MidpointRounding.AwayFromZero));
        var maximumBalancedInset = Math.Max(0, (surfaceDimension - MinimumCropDimension) / 2);

        return Math.Min(preferredInset, maximumBalancedInset);
    }

    private static System.Windows.Int32Rect ConvertSurfaceSelectionToPixelRect(
        BitmapSource sourceImage,
        Rect surfaceSelection)
    {
        // The ratio of pixel size to logical size: a 100-unit-wide image of 200 pixels gives a
        // scale of 2; dividing by at least 1 avoids dividing by zero.
        var scaleX = sourceImage.PixelWidth / Math.Max(1, sourceImage.Width);
        var scaleY = sourceImage.PixelHeight / Math.Max(1, sourceImage.Height);

        // The start is floored and the end ceiled so partially covered pixels are kept: left 10.3
        // at scale 2 becomes 20, and right 50.2 becomes 101.
        var x = (int)Math.Floor(surfaceSelection.Left * scaleX);
        var y = (int)Math.Floor(surfaceSelection.Top * scaleY);
        var right = (int)Math.Ceiling(surfaceSelection.Right * scaleX);
        var bottom = (int)Math.Ceiling(surfaceSelection.Bottom * scaleY);

        // Clamping keeps the origin inside the image and the far edge at least one pixel past it,
        // so the crop is never empty or out of bounds.
        x = Math.Clamp(x, 0, Math.Max(0, sourceImage.PixelWidth - 1));
        y = Math.Clamp(y, 0, Math.Max(0, sourceImage.PixelHeight - 1));
        right = Math.Clamp(right, x + 1, sourceImage.PixelWidth);
        bottom = Math.Clamp(bottom, y + 1, sourceImage.PixelHeight);

        var width = Math.Max(1, right - x);
        var height = Math.Max(1, bottom - y);

        return new System.Windows.Int32Rect(x, y, width, height);
    }
}
