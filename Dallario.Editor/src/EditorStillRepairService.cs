using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dallario.Inpainting;
using Dallario.Models;

namespace Dallario;

/// <summary>
/// The Repair tool's adapter to the inpainting engine: the visible image and the [row, column]
/// masks go in, and the filled image comes back as a derived still with the source's mode, bounds
/// and context, like a crop.
/// </summary>
internal sealed class EditorStillRepairService
{
    /// <summary>
    /// A null source mask lets the engine take its automatic collar around the target. Returns
    /// null when the run was cancelled after the engine finished.
    /// </summary>
    public CaptureSnapshot? CreateDerivedStill(
        CaptureSnapshot sourceSnapshot,
        BitmapSource visibleImage,
        bool[,] targetMask,
        bool[,]? sourceMask,
        InpaintingParameters parameters,
        DateTimeOffset capturedAt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceSnapshot);
        ArgumentNullException.ThrowIfNull(visibleImage);
        ArgumentNullException.ThrowIfNull(targetMask);
        ArgumentNullException.ThrowIfNull(parameters);

        var width = visibleImage.PixelWidth;
        var height = visibleImage.PixelHeight;
        var stride = width * 4;
        var bytes = new byte[stride * height];
        new FormatConvertedBitmap(visibleImage, PixelFormats.Bgra32, null, 0).CopyPixels(bytes, stride, 0);

        var pixels = new RgbaPixel[height, width];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var offset = (y * stride) + (x * 4);
                pixels[y, x] = new RgbaPixel(bytes[offset + 2], bytes[offset + 1], bytes[offset], bytes[offset + 3]);
            }
        }

        var repaired = new InpaintingEngine().Run(pixels, targetMask, sourceMask!, parameters, null, cancellationToken);
        if (cancellationToken.IsCancellationRequested)
        {
            return null;
        }

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var offset = (y * stride) + (x * 4);
                var pixel = repaired[y, x];
                bytes[offset] = pixel.B;
                bytes[offset + 1] = pixel.G;
                bytes[offset + 2] = pixel.R;
                bytes[offset + 3] = pixel.A;
            }
        }

        var image = BitmapSource.Create(width, height, visibleImage.DpiX, visibleImage.DpiY, PixelFormats.Bgra32, null, bytes, stride);
        image.Freeze();

        return new CaptureSnapshot(
            image,
            sourceSnapshot.Mode,
            sourceSnapshot.Bounds,
            capturedAt,
            sourceSnapshot.ContextMetadata);
    }
}
