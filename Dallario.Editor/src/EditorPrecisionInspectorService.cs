/*
 * Samples single pixels from a WPF bitmap and formats the text the inspector shows for hover,
 * measurement, copy and status. Sampling converts the bitmap to Bgra32 once and caches the result
 * for that source instance, so repeated pointer moves over one image reuse the conversion.
 * Measurement text derives horizontal, vertical and straight-line distances between two integer
 * pixel positions.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dallario;

internal sealed class EditorPrecisionInspectorService
{
    private BitmapSource? _cachedSource;
    private BitmapSource? _cachedBgra32Source;

    public bool TrySample(BitmapSource? source, System.Windows.Point surfacePoint, out PixelSample? sample)
    {
        sample = null;
        if (source is null || source.PixelWidth <= 0 || source.PixelHeight <= 0)
        {
            return false;
        }

        // Flooring maps any point inside a pixel to that pixel: (12.9, 3.1) samples pixel (12, 3),
        // while -0.5 floors to -1 and is rejected below.
        var x = (int)Math.Floor(surfacePoint.X);
        var y = (int)Math.Floor(surfacePoint.Y);
        if (x < 0 || y < 0 || x >= source.PixelWidth || y >= source.PixelHeight)
        {
            return false;
        }

        var normalizedSource = PrepareSamplingSource(source);
        var pixelBytes = new byte[4];
        // One Bgra32 pixel is four bytes in blue, green, red, alpha order, hence the stride of 4
        // and the reversed indices on the next line.
        normalizedSource.CopyPixels(new System.Windows.Int32Rect(x, y, 1, 1), pixelBytes, 4, 0);
        var color = System.Windows.Media.Color.FromArgb(pixelBytes[3], pixelBytes[2], pixelBytes[1], pixelBytes[0]);
        sample = new PixelSample(x, y, color);
        return true;
    }

    public string FormatHoverSummary(PixelSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        return $"X {sample.X}, Y {sample.Y} · {sample.HexLabel}";
    }

    public string FormatMeasurementSummary(PixelSample sample, System.Windows.Point startPoint)
    {
        ArgumentNullException.ThrowIfNull(sample);
        var deltaX = Math.Abs(sample.X - startPoint.X);
        var deltaY = Math.Abs(sample.Y - startPoint.Y);
        // Example: start (10, 4) and sample (13, 8) give ΔX 3 px, ΔY 4 px and D 5.0 px.
        var diagonal = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
        return $"X {sample.X}, Y {sample.Y} · {sample.HexLabel} · ΔX {deltaX:0} px · ΔY {deltaY:0} px · D {diagonal.ToString("0.0", CultureInfo.InvariantCulture)} px";
    }

    public string CreateCopyStatusMessage(PixelSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        return $"{sample.HexLabel} copied from X {sample.X}, Y {sample.Y}.";
    }

    public string CreateMeasurementStatusMessage(PixelSample sample, System.Windows.Point startPoint)
    {
        ArgumentNullException.ThrowIfNull(sample);
        var deltaX = Math.Abs(sample.X - startPoint.X);
        var deltaY = Math.Abs(sample.Y - startPoint.Y);
        var diagonal = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
        return $"Measured {deltaX:0} x {deltaY:0} px with a {diagonal.ToString("0.0", CultureInfo.InvariantCulture)} px diagonal.";
    }

    public string CreateMeasurementCopyStatusMessage()
    {
        return "Copied the measured pixel summary.";
    }

    private BitmapSource PrepareSamplingSource(BitmapSource source)
    {
        // Only the most recent source is cached, matched by reference, so switching images
        // replaces the cache and a different bitmap instance is converted again.
        if (ReferenceEquals(_cachedSource, source) && _cachedBgra32Source is not null)
        {
            return _cachedBgra32Source;
        }

        _cachedSource = source;
        if (source.Format == System.Windows.Media.PixelFormats.Bgra32)
        {
            _cachedBgra32Source = source;
            return source;
        }

        var converted = new FormatConvertedBitmap();
        converted.BeginInit();
        converted.Source = source;
        converted.DestinationFormat = System.Windows.Media.PixelFormats.Bgra32;
        converted.EndInit();
        // Freezing makes the converted bitmap immutable before it is held in the cache.
        converted.Freeze();
        _cachedBgra32Source = converted;
        return converted;
    }

    internal sealed record PixelSample(int X, int Y, System.Windows.Media.Color Color)
    {
        /// <summary>
        /// Alpha is left out, so a transparent pixel still shows only its RGB value, such as
        /// #FF8000.
        /// </summary>
        public string HexLabel => $"#{Color.R:X2}{Color.G:X2}{Color.B:X2}";
    }
}
