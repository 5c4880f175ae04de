/*
 * Holds one capture's metadata and its image, supplied either directly or through a loader that
 * produces the full image on the first read of Image. The preview bitmap, at most 320 pixels on
 * its longer side, is either given up front or derived on demand from the full image. Both lazy
 * paths use double-checked locking on one shared lock, so concurrent readers create each bitmap
 * only once. The unlocked fast path can do this because these fields are only ever assigned, never
 * cleared.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dallario.Models;

public sealed class CaptureSnapshot
{
    internal const int DefaultPreviewMaxDimension = 320;

    private readonly Func<BitmapSource>? _imageLoader;

    private BitmapSource? _image;
    private BitmapSource? _previewImage;
    private readonly object _syncRoot = new();

    /// <summary>
    /// Eager form: the full image is supplied, and the preview is computed on the first
    /// PreviewImage read.
    /// </summary>
    public CaptureSnapshot(
        BitmapSource image,
        CaptureMode mode,
        Int32Rect bounds,
        DateTimeOffset capturedAt,
        CaptureContextMetadata? contextMetadata = null)
    {
        _image = image ?? throw new ArgumentNullException(nameof(image));
        Mode = mode;
        Bounds = bounds;
        CapturedAt = capturedAt;
        ContextMetadata = contextMetadata;
    }

    /// <summary>
    /// Deferred form: only the preview is held, and the loader runs inside the lock on the first
    /// Image read.
    /// </summary>
    public CaptureSnapshot(
        BitmapSource previewImage,
        CaptureMode mode,
        Int32Rect bounds,
        DateTimeOffset capturedAt,
        Func<BitmapSource> imageLoader,
        CaptureContextMetadata? contextMetadata = null)
    {
        _previewImage = previewImage ?? throw new ArgumentNullException(nameof(previewImage));
        _imageLoader = imageLoader ?? throw new ArgumentNullException(nameof(imageLoader));
        Mode = mode;
        Bounds = bounds;
        CapturedAt = capturedAt;
        ContextMetadata = contextMetadata;
    }

    public BitmapSource Image
    {
        get
        {
            if (_image is not null)
            {
                return _image;
            }

            lock (_syncRoot)
            {
                if (_image is not null)
                {
                    return _image;
                }

                if (_imageLoader is null)
                {
                    throw new InvalidOperationException("The capture snapshot does not have an image loader.");
                }

                // If the loader returns null, _image stays null and the next read calls the loader
                // again.
                _image = _imageLoader();
                return _image;
            }
        }
    }

    public BitmapSource PreviewImage
    {
        get
        {
            if (_previewImage is not null)
            {
                return _previewImage;
            }

            lock (_syncRoot)
            {
                if (_previewImage is not null)
                {
                    return _previewImage;
                }

                if (_image is null)
                {
                    throw new InvalidOperationException("The capture snapshot does not have preview image data.");
                }

                _previewImage = CreatePreviewImage(_image);
                return _previewImage;
            }
        }
    }

    public CaptureMode Mode { get; }

    public Int32Rect Bounds { get; }

    public DateTimeOffset CapturedAt { get; }

    public CaptureContextMetadata? ContextMetadata { get; }

    /// <summary>
    /// Lets internal callers check whether the full image exists without triggering the loader.
    /// </summary>
    internal bool IsImageMaterialized => _image is not null;

    internal static BitmapSource CreatePreviewImage(BitmapSource image, int maxDimension = DefaultPreviewMaxDimension)
    {
        ArgumentNullException.ThrowIfNull(image);

        var width = Math.Max(0, image.PixelWidth);
        var height = Math.Max(0, image.PixelHeight);
        // Empty images and images already within the limit are returned as they are, without a
        // copy.
        if (width == 0 ||
            height == 0 ||
            (width <= maxDimension && height <= maxDimension))
        {
            return image;
        }

        // Scaling by the tighter axis makes both sides fit. Example: a 1920 by 1080 image with a
        // limit of 320 gives min(0.1667, 0.2963) = 0.1667, which yields about 320 by 180.
        var scale = Math.Min(maxDimension / (double)width, maxDimension / (double)height);
        if (scale >= 1d)
        {
            return image;
        }

        var transform = new ScaleTransform(scale, scale);
        var previewImage = new TransformedBitmap(image, transform);
        // Freezing makes the transformed bitmap read-only, so it can be used from threads other
        // than the one that created it.
        previewImage.Freeze();
        return previewImage;
    }
}
