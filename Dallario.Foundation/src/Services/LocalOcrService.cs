/*
 * Runs Windows OCR on a WPF bitmap. ExtractTextAsync takes an engine for the user's profile
 * languages and converts the image to a premultiplied BGRA SoftwareBitmap through a pooled byte
 * buffer. It returns the full text, the recognizer's language tag and the text of each line.
 */
using System.Buffers;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;
using Dallario.Models;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Dallario.Services;

public sealed class LocalOcrService
{
    private readonly ArrayPool<byte> _bytePool;

    public LocalOcrService()
        : this(ArrayPool<byte>.Shared)
    {
    }

    /// <summary>
    /// Accepts another pool in place of the shared one; a null pool is rejected.
    /// </summary>
    internal LocalOcrService(ArrayPool<byte> bytePool)
    {
        _bytePool = bytePool ?? throw new ArgumentNullException(nameof(bytePool));
    }

    public async Task<OcrExtractionResult> ExtractTextAsync(BitmapSource image)
    {
        ArgumentNullException.ThrowIfNull(image);

        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine is null)
        {
            // No usable engine is treated as an error rather than as an empty result.
            throw new InvalidOperationException("Windows OCR is not available for the current user profile languages.");
        }

        using var softwareBitmap = CreateSoftwareBitmap(image, _bytePool);
        var result = await engine.RecognizeAsync(softwareBitmap);
        // Null texts become empty strings, and a missing recognizer language is reported as "und".
        var lines = result.Lines.Select(line => line.Text ?? string.Empty).ToArray();
        return new OcrExtractionResult(
            result.Text ?? string.Empty,
            engine.RecognizerLanguage?.LanguageTag ?? "und",
            lines);
    }

    internal static SoftwareBitmap CreateSoftwareBitmap(BitmapSource image, ArrayPool<byte>? bytePool = null)
    {
        var source = NormalizePixelFormat(image);
        // Pbgra32 uses 4 bytes per pixel, so a 100 x 50 image has a stride of 400 and needs 20,000
        // bytes.
        var stride = source.PixelWidth * 4;
        using var rentedBuffer = new RentedByteBuffer(source.PixelHeight * stride, bytePool);
        source.CopyPixels(rentedBuffer.Buffer, stride, 0);
        // Only Length bytes are handed over, because an array rented from a pool can be longer
        // than requested. The bitmap copies those bytes, so the buffer can go back to the pool
        // when it is disposed.
        return SoftwareBitmap.CreateCopyFromBuffer(
            rentedBuffer.Buffer.AsBuffer(0, rentedBuffer.Length),
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            source.PixelWidth,
            source.PixelHeight,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
    }

    /// <summary>
    /// Pbgra32 has the same byte layout as Bgra8 with premultiplied alpha, which is the format
    /// passed to CreateCopyFromBuffer.
    /// </summary>
    private static BitmapSource NormalizePixelFormat(BitmapSource source)
    {
        if (source.Format == System.Windows.Media.PixelFormats.Pbgra32)
        {
            return source;
        }

        var convertedBitmap = new FormatConvertedBitmap();
        convertedBitmap.BeginInit();
        convertedBitmap.Source = source;
        convertedBitmap.DestinationFormat = System.Windows.Media.PixelFormats.Pbgra32;
        convertedBitmap.EndInit();
        convertedBitmap.Freeze();
        return convertedBitmap;
    }
}
