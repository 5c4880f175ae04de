using Dallario.Models;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dallario.Services;

/// <summary>
/// Builds the covered part of a redaction from the original pixels: pixelated in square blocks of
/// the annotation's PixelBlockSize, or, for a Blur style, box-blurred with the style's effect
/// strength as the radius. Both sizes are in image pixels.
/// </summary>
public sealed class RedactionEffectService
{
    private readonly MagnifyPreviewService _regionService = new();

    public BitmapSource? CreatePreviewRegion(BitmapSource sourceImage, RedactionAnnotation annotation)
    {
        ArgumentNullException.ThrowIfNull(sourceImage);
        ArgumentNullException.ThrowIfNull(annotation);

        // The crop follows the magnifier's rules: clipped to the image, partly covered pixels
        // included, and null when no part of the region lies on the image.
        var region = _regionService.CreatePreviewRegion(sourceImage, annotation.Bounds);
        if (region is null)
        {
            return null;
        }

        // Premultiplied channels average correctly across translucent pixels.
        var converted = new FormatConvertedBitmap(region, PixelFormats.Pbgra32, null, 0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);

        // A style without an effect kind pixelates. A blur style without a strength uses the block
        // size as its radius.
        if (annotation.Style.RedactionEffectKind == RedactionEffectKind.Blur)
        {
            var radius = annotation.Style.RedactionEffectStrength ?? annotation.PixelBlockSize;
            var buffer = new byte[pixels.Length];
            BoxBlurPass(pixels, buffer, width, height, radius, horizontal: true);
            BoxBlurPass(buffer, pixels, width, height, radius, horizontal: false);
        }
        else
        {
            Pixelate(pixels, width, height, annotation.PixelBlockSize);
        }

        var preview = BitmapSource.Create(width, height, region.DpiX, region.DpiY, PixelFormats.Pbgra32, null, pixels, stride);
        preview.Freeze();
        return preview;
    }

    /// <summary>
    /// Blocks start at the region's top-left; the last block in a row or column may be narrower.
    /// Each block takes the mean of its pixels, channel by channel.
    /// </summary>
    private static void Pixelate(byte[] pixels, int width, int height, int blockSize)
    {
        var sums = new long[4];
        for (var blockTop = 0; blockTop < height; blockTop += blockSize)
        {
            var blockBottom = Math.Min(height, blockTop + blockSize);
            for (var blockLeft = 0; blockLeft < width; blockLeft += blockSize)
            {
                var blockRight = Math.Min(width, blockLeft + blockSize);
                Array.Clear(sums);
                for (var y = blockTop; y < blockBottom; y++)
                {
                    for (var x = blockLeft; x < blockRight; x++)
                    {
                        var offset = ((y * width) + x) * 4;
                        for (var channel = 0; channel < 4; channel++)
                        {
                            sums[channel] += pixels[offset + channel];
                        }
                    }
                }

                var count = (blockBottom - blockTop) * (blockRight - blockLeft);
                for (var y = blockTop; y < blockBottom; y++)
                {
                    for (var x = blockLeft; x < blockRight; x++)
                    {
                        var offset = ((y * width) + x) * 4;
                        for (var channel = 0; channel < 4; channel++)
                        {
                            pixels[offset + channel] = (byte)(sums[channel] / count);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// One direction of a box blur with a running sum over 2 * radius + 1 pixels. Pixels past the
    /// region's edge repeat the edge pixel, so the border does not fade.
    /// </summary>
    private static void BoxBlurPass(byte[] source, byte[] target, int width, int height, int radius, bool horizontal)
    {
        var lineCount = horizontal ? height : width;
        var lineLength = horizontal ? width : height;
        var window = (2 * radius) + 1;
        var sums = new int[4];
        int Offset(int line, int index)
        {
            var clamped = Math.Clamp(index, 0, lineLength - 1);
            return (horizontal ? (line * width) + clamped : (clamped * width) + line) * 4;
        }

        for (var line = 0; line < lineCount; line++)
        {
            Array.Clear(sums);
            for (var index = -radius; index <= radius; index++)
            {
                var offset = Offset(line, index);
                for (var channel = 0; channel < 4; channel++)
                {
                    sums[channel] += source[offset + channel];
                }
            }

            for (var index = 0; index < lineLength; index++)
            {
                var targetOffset = Offset(line, index);
                var enteringOffset = Offset(line, index + radius + 1);
                var leavingOffset = Offset(line, index - radius);
                for (var channel = 0; channel < 4; channel++)
                {
                    target[targetOffset + channel] = (byte)(sums[channel] / window);
                    sums[channel] += source[enteringOffset + channel] - source[leavingOffset + channel];
                }
            }
        }
    }
}
