/*
 * Turns a list of WPF bitmaps into an animated GIF file. Each frame is converted to Pbgra32. If
 * the largest width times the largest height exceeds a pixel budget, all frames are shrunk by one
 * common factor. Frames are then padded onto a shared white canvas, and the requested delay is
 * rounded to GIF centiseconds. Export does all of this on the calling thread, while ExportAsync
 * runs the same steps on a dedicated STA thread with its own dispatcher and reports progress.
 * After the encoder saves, the file is read back, gets a NETSCAPE loop extension inserted and has
 * its graphic control delays rewritten in place.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dallario.Models;

namespace Dallario.Services;

public sealed class AnimatedGifExportService
{
    /// <summary>
    /// Default budget compared against width times height of the largest frame bounds; for example
    /// 1600x1000 fits exactly and is left unscaled.
    /// </summary>
    internal const int MaxCanvasPixels = 1_600_000;

    /// <summary>
    /// Formats with the invariant culture so the yyyyMMdd-HHmmss stamp does not vary with the
    /// user's locale; the offset's own clock time is used, not UTC.
    /// </summary>
    public string CreateDefaultFileName(DateTimeOffset exportedAt) =>
        string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"dallario-session-{exportedAt:yyyyMMdd-HHmmss}.gif");

    /// <summary>
    /// Synchronous path: validate, prepare frames, resolve timing, encode, save, then patch the
    /// saved bytes. The whole pipeline runs on the caller's thread, so that thread must be able to
    /// host WPF imaging and drawing objects.
    /// </summary>
    public AnimatedGifExportResult Export(
        IReadOnlyList<BitmapSource> frames,
        string gifPath,
        int frameDelayMs = 450,
        int maxCanvasPixels = MaxCanvasPixels)
    {
        ArgumentNullException.ThrowIfNull(frames);

        // Fewer than two frames is rejected here, although PrepareFrames itself accepts any count,
        // including zero.
        if (frames.Count < 2)
        {
            throw new InvalidOperationException("At least two frames are required.");
        }

        if (string.IsNullOrWhiteSpace(gifPath))
        {
            throw new ArgumentException("A target GIF path is required.", nameof(gifPath));
        }

        if (frameDelayMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameDelayMs), "The frame delay must be greater than zero.");
        }

        if (maxCanvasPixels <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxCanvasPixels),
                "The maximum canvas pixel budget must be greater than zero.");
        }

        // GetDirectoryName yields an empty string for a bare file name, so no folder is created
        // and the file is written relative to the current directory.
        var folder = Path.GetDirectoryName(gifPath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Preparation runs before the file is opened, so a failure while scaling or padding leaves
        // any existing file at gifPath untouched.
        var preparation = PrepareFrames(frames, maxCanvasPixels);
        var timing = ResolveTiming(frameDelayMs);

        var encoder = new GifBitmapEncoder();
        foreach (var frame in preparation.Frames)
        {
            var metadata = new BitmapMetadata("gif");
            // The delay is a ushort and the disposal a byte, which match the value types the GIF
            // graphic control metadata queries expect; disposal 2 restores the area to background
            // before the next frame.
            metadata.SetQuery("/grctlext/Delay", timing.StoredDelayCentiseconds);
            metadata.SetQuery("/grctlext/Disposal", (byte)2);

            encoder.Frames.Add(BitmapFrame.Create(frame, null, metadata, null));
        }

        // File.Create truncates an existing file at the same path.
        using (var stream = File.Create(gifPath))
        {
            encoder.Save(stream);
        }

        // Runs only after the stream is disposed, because it reads the complete file back from
        // disk and may rewrite it.
        PatchGraphicControlDelays(gifPath, timing.StoredDelayCentiseconds);

        // Reports the prepared canvas size and frame count, not the dimensions of the input
        // frames.
        return new AnimatedGifExportResult(
            FrameCount: preparation.Frames.Count,
            PixelWidth: preparation.PixelWidth,
            PixelHeight: preparation.PixelHeight,
            WasScaledDown: preparation.WasScaledDown);
    }

    /// <summary>
    /// Same steps as Export, but run inside RunOnStaThreadAsync with cancellation checked between
    /// frames and progress reported. Cancellation is cooperative: once encoder.Save starts, it runs
    /// to completion.
    /// </summary>
    public async Task<AnimatedGifExportResult> ExportAsync(
        IReadOnlyList<BitmapSource> frames,
        string gifPath,
        int frameDelayMs = 450,
        int maxCanvasPixels = MaxCanvasPixels,
        IProgress<MotionExportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(frames);

        if (frames.Count < 2)
        {
            throw new InvalidOperationException("At least two frames are required.");
        }

        if (string.IsNullOrWhiteSpace(gifPath))
        {
            throw new ArgumentException("A target GIF path is required.", nameof(gifPath));
        }

        if (frameDelayMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameDelayMs), "The frame delay must be greater than zero.");
        }

        if (maxCanvasPixels <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxCanvasPixels),
                "The maximum canvas pixel budget must be greater than zero.");
        }

        var folder = Path.GetDirectoryName(gifPath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Input frames are read on the new STA thread, so any frame bound to another thread's
        // dispatcher must be frozen beforehand.
        return await RunOnStaThreadAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            ReportProgress(progress, "Preparing GIF frames...", 0.45);
            var preparation = PrepareFrames(frames, maxCanvasPixels, cancellationToken);
            ReportProgress(progress, "Prepared GIF frames.", 0.55);
            cancellationToken.ThrowIfCancellationRequested();
            var timing = ResolveTiming(frameDelayMs);

            var encoder = new GifBitmapEncoder();
            for (var index = 0; index < preparation.Frames.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var metadata = new BitmapMetadata("gif");
                metadata.SetQuery("/grctlext/Delay", timing.StoredDelayCentiseconds);
                metadata.SetQuery("/grctlext/Disposal", (byte)2);

                encoder.Frames.Add(BitmapFrame.Create(preparation.Frames[index], null, metadata, null));
                // Encoding fills the range from 0.6 to 0.85; with 4 frames the reports are 0.6625,
                // 0.725, 0.7875 and 0.85.
                ReportProgress(
                    progress,
                    $"Encoding GIF frame {index + 1}/{preparation.Frames.Count}...",
                    0.6 + (0.25 * (index + 1) / preparation.Frames.Count));
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Marked indeterminate because Save gives no intermediate progress.
            ReportProgress(progress, "Writing GIF file...", 0.95, isIndeterminate: true);
            using (var stream = File.Create(gifPath))
            {
                encoder.Save(stream);
            }

            PatchGraphicControlDelays(gifPath, timing.StoredDelayCentiseconds);

            ReportProgress(progress, "GIF export finished.", 1);

            return new AnimatedGifExportResult(
                FrameCount: preparation.Frames.Count,
                PixelWidth: preparation.PixelWidth,
                PixelHeight: preparation.PixelHeight,
                WasScaledDown: preparation.WasScaledDown);
        }, cancellationToken);
    }

    /// <summary>
    /// Converts frames to Pbgra32 and pads them to a common size, without applying any pixel
    /// budget; an empty input returns an empty array instead of reaching Max, which would throw on
    /// an empty sequence.
    /// </summary>
    internal static IReadOnlyList<BitmapSource> NormalizeFrames(IReadOnlyList<BitmapSource> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);
        if (frames.Count == 0)
        {
            return Array.Empty<BitmapSource>();
        }

        return NormalizePreparedFrames(frames.Select(NormalizePixelFormat).ToArray());
    }

    /// <summary>
    /// Conversion, optional downscaling and padding run in that order. Every returned frame has the
    /// same pixel size, and it is reported from the first frame. An empty list gives zero
    /// dimensions before the budget is validated.
    /// </summary>
    internal static AnimatedGifFramePreparationResult PrepareFrames(
        IReadOnlyList<BitmapSource> frames,
        int maxCanvasPixels = MaxCanvasPixels,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(frames);

        if (frames.Count == 0)
        {
            return new AnimatedGifFramePreparationResult(Array.Empty<BitmapSource>(), 0, 0, false);
        }

        if (maxCanvasPixels <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxCanvasPixels),
                "The maximum canvas pixel budget must be greater than zero.");
        }

        var normalized = new BitmapSource[frames.Count];
        for (var index = 0; index < frames.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            normalized[index] = NormalizePixelFormat(frames[index]);
        }

        // Width and height maxima may come from different frames; for example, 800x600 and 640x900
        // give an 800x900 bound.
        var maxPixelWidth = normalized.Max(frame => frame.PixelWidth);
        var maxPixelHeight = normalized.Max(frame => frame.PixelHeight);
        // Only the flag is taken from DetermineOutputBounds; the factor is recomputed by the same
        // CreateBoundedScale, so both agree.
        var wasScaledDown = DetermineOutputBounds(maxPixelWidth, maxPixelHeight, maxCanvasPixels).WasScaledDown;

        if (wasScaledDown)
        {
            var boundedScale = CreateBoundedScale(maxPixelWidth, maxPixelHeight, maxCanvasPixels);
            for (var index = 0; index < normalized.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                normalized[index] = ScaleFrame(normalized[index], boundedScale);
            }
        }

        // Padding comes after scaling because frames of different sizes, or frames whose scaled
        // sizes round differently, still need one shared canvas.
        var outputFrames = NormalizePreparedFrames(normalized, cancellationToken);
        return new AnimatedGifFramePreparationResult(
            Frames: outputFrames,
            PixelWidth: outputFrames[0].PixelWidth,
            PixelHeight: outputFrames[0].PixelHeight,
            WasScaledDown: wasScaledDown);
    }

    /// <summary>
    /// Pads each frame to the largest width and height, anchored top-left on white. The list must
    /// not be empty, since Max throws on an empty sequence.
    /// </summary>
    private static IReadOnlyList<BitmapSource> NormalizePreparedFrames(
        IReadOnlyList<BitmapSource> normalizedSources,
        CancellationToken cancellationToken = default)
    {
        var maxPixelWidth = normalizedSources.Max(frame => frame.PixelWidth);
        var maxPixelHeight = normalizedSources.Max(frame => frame.PixelHeight);
        // The first frame's DPI, or 96 when it reports zero or less, is used for the whole canvas.
        var dpiX = normalizedSources[0].DpiX > 0 ? normalizedSources[0].DpiX : 96d;
        var dpiY = normalizedSources[0].DpiY > 0 ? normalizedSources[0].DpiY : 96d;
        var targetWidth = maxPixelWidth * 96d / dpiX;
        var targetHeight = maxPixelHeight * 96d / dpiY;

        var output = new BitmapSource[normalizedSources.Count];
        for (var index = 0; index < normalizedSources.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = normalizedSources[index];
            if (source.PixelWidth == maxPixelWidth && source.PixelHeight == maxPixelHeight)
            {
                output[index] = source;
                continue;
            }

            // Every source is sized with the first frame's DPI, so its pixels map one-to-one onto
            // the canvas; at 192 DPI, a 640-pixel frame becomes 320 DIPs inside an 800-pixel
            // bitmap.
            var sourceWidth = source.PixelWidth * 96d / dpiX;
            var sourceHeight = source.PixelHeight * 96d / dpiY;
            var canvas = new DrawingVisual();
            using (var context = canvas.RenderOpen())
            {
                // Fills the whole canvas first, so the strip to the right of and below a smaller
                // frame is white rather than transparent.
                context.DrawRectangle(
                    Brushes.White,
                    pen: null,
                    new Rect(0, 0, targetWidth, targetHeight));
                context.DrawImage(source, new Rect(0, 0, sourceWidth, sourceHeight));
            }

            var normalized = new RenderTargetBitmap(
                maxPixelWidth,
                maxPixelHeight,
                dpiX,
                dpiY,
                PixelFormats.Pbgra32);
            normalized.Render(canvas);
            // Freezing lets the bitmap be read from threads other than the one that rendered it.
            normalized.Freeze();
            output[index] = normalized;
        }

        return output;
    }

    /// <summary>
    /// Frames already in Pbgra32 are returned as the same instance; others get a frozen converted
    /// view.
    /// </summary>
    private static BitmapSource NormalizePixelFormat(BitmapSource source)
    {
        if (source.Format == PixelFormats.Pbgra32)
        {
            return source;
        }

        var converted = new FormatConvertedBitmap();
        converted.BeginInit();
        converted.Source = source;
        converted.DestinationFormat = PixelFormats.Pbgra32;
        converted.EndInit();
        converted.Freeze();
        return converted;
    }

    private static BitmapSource ScaleFrame(BitmapSource source, double scale)
    {
        // Factors of at least 0.999 return the source unchanged.
        if (scale >= 0.999)
        {
            return source;
        }

        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        scaled.Freeze();
        return scaled;
    }

    private static double CreateBoundedScale(int maxPixelWidth, int maxPixelHeight)
    {
        return CreateBoundedScale(maxPixelWidth, maxPixelHeight, MaxCanvasPixels);
    }

    /// <summary>
    /// Returns the size and the scaled flag for a width and height against the budget; sizes within
    /// the budget come back unchanged. Zero or negative arguments throw.
    /// </summary>
    internal static AnimatedGifOutputBounds DetermineOutputBounds(
        int pixelWidth,
        int pixelHeight,
        int maxCanvasPixels = MaxCanvasPixels)
    {
        if (pixelWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelWidth), "The pixel width must be greater than zero.");
        }

        if (pixelHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelHeight), "The pixel height must be greater than zero.");
        }

        if (maxCanvasPixels <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxCanvasPixels),
                "The maximum canvas pixel budget must be greater than zero.");
        }

        // The product is taken as long so that large dimensions do not overflow int before the
        // comparison.
        if ((long)pixelWidth * pixelHeight <= maxCanvasPixels)
        {
            return new AnimatedGifOutputBounds(pixelWidth, pixelHeight, false);
        }

        // For 2000x1000 against 1,600,000 the factor is 0.894, giving 1788x894, which is 1,598,472
        // pixels.
        var scale = CreateBoundedScale(pixelWidth, pixelHeight, maxCanvasPixels);
        return new AnimatedGifOutputBounds(
            Math.Max(1, (int)Math.Floor(pixelWidth * scale)),
            Math.Max(1, (int)Math.Floor(pixelHeight * scale)),
            true);
    }

    internal static AnimatedGifTimingInfo ResolveTiming(int frameDelayMs)
    {
        if (frameDelayMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameDelayMs), "The frame delay must be greater than zero.");
        }

        // Rounds to whole centiseconds with the default to-even midpoint rule, then clamps to
        // 1..65535; 450 ms stores 45, 445 ms stores 44, and 4 ms rounds to 0 and is clamped to 1.
        var storedDelayCentiseconds = (ushort)Math.Clamp((int)Math.Round(frameDelayMs / 10d), 1, ushort.MaxValue);
        var normalizedFrameDelayMs = storedDelayCentiseconds * 10;
        // Passes the requested delay, the stored centiseconds, the delay rebuilt in milliseconds,
        // whether rounding changed it, and whether the result is under 100 ms.
        return new AnimatedGifTimingInfo(
            frameDelayMs,
            storedDelayCentiseconds,
            normalizedFrameDelayMs,
            frameDelayMs != normalizedFrameDelayMs,
            normalizedFrameDelayMs < 100);
    }

    /// <summary>
    /// The square root of budget over area scales both sides equally. Flooring each side and taking
    /// the smaller realised ratio keeps the floored size within the budget; 2000x1000 gives
    /// sqrt(0.8) = 0.8944, floors to 1788x894, and returns 0.894.
    /// </summary>
    private static double CreateBoundedScale(int maxPixelWidth, int maxPixelHeight, int maxCanvasPixels)
    {
        var areaScale = Math.Sqrt(maxCanvasPixels / ((double)maxPixelWidth * maxPixelHeight));
        var scaledWidth = Math.Max(1, (int)Math.Floor(maxPixelWidth * areaScale));
        var scaledHeight = Math.Max(1, (int)Math.Floor(maxPixelHeight * areaScale));
        return Math.Min((double)scaledWidth / maxPixelWidth, (double)scaledHeight / maxPixelHeight);
    }

    /// <summary>
    /// Walks the GIF block structure to each graphic control extension: introducer 0x21, label 0xF9,
    /// block size 4. The delay follows the packed byte at offsets 4–5, low byte first. The file is rewritten
    /// only when at least one block was found.
    /// </summary>
    private static void PatchGraphicControlDelays(string gifPath, ushort delayCentiseconds)
    {
        var bytes = File.ReadAllBytes(gifPath);
        // The encoder writes no NETSCAPE2.0 loop extension; one with loop count 0 (repeat forever)
        // goes after the header, the logical screen descriptor and the global colour table.
        var firstBlock = 13 + ((bytes[10] & 0x80) == 0 ? 0 : 3 << ((bytes[10] & 0x07) + 1));
        // The header is 6 bytes and the screen descriptor 7; byte 10 carries the global table flag
        // and size bits. A size field of 7 means 3 << 8 = 768 table bytes, so the inserted 19-byte
        // block starts at 781.
        bytes = [.. bytes.AsSpan(0, firstBlock), 0x21, 0xFF, 0x0B, .. "NETSCAPE2.0"u8, 0x03, 0x01, 0x00, 0x00, 0x00, .. bytes.AsSpan(firstBlock)];
        // Stored little-endian: 300 centiseconds become 0x2C then 0x01.
        var low = (byte)(delayCentiseconds & 0xFF);
        var high = (byte)(delayCentiseconds >> 8);
        var patchedBlockCount = 0;

        // Walks the blocks from the first one, the loop extension, to the trailer.
        var index = firstBlock;
        while (index < bytes.Length && bytes[index] != 0x3B)
        {
            if (bytes[index] == 0x21 && index + 1 < bytes.Length)
            {
                // A graphic control extension is 0x21, 0xF9, size 4, the packed byte, then the two
                // delay bytes, so offsets 4 and 5 hold the delay.
                if (bytes[index + 1] == 0xF9 && index + 5 < bytes.Length && bytes[index + 2] == 0x04)
                {
                    bytes[index + 4] = low;
                    bytes[index + 5] = high;
                    patchedBlockCount++;
                }

                // Starting at index + 2 treats the fixed block-size byte as the first sub-block,
                // so one loop skips both the fixed fields and any data sub-blocks.
                index = SkipSubBlocks(bytes, index + 2);
            }
            else if (bytes[index] == 0x2C && index + 9 < bytes.Length)
            {
                // An image descriptor is 10 bytes, with its packed field last; a set top bit means
                // a local colour table of 3 * 2^(n+1) bytes follows.
                var packed = bytes[index + 9];
                index += 10;
                if ((packed & 0x80) != 0)
                {
                    index += 3 * (1 << ((packed & 0x07) + 1));
                }

                // Skips the LZW minimum code size byte, then the image data sub-blocks.
                index = SkipSubBlocks(bytes, index + 1);
            }
            else
            {
                // Any byte that is neither an extension nor an image descriptor ends the walk,
                // leaving later blocks unpatched.
                break;
            }
        }

        if (patchedBlockCount > 0)
        {
            File.WriteAllBytes(gifPath, bytes);
        }
    }

    /// <summary>
    /// Each sub-block is a length byte followed by that many bytes, and a zero length ends the
    /// chain; lengths 4 then 0 at p return p + 6. Running past the array returns a position beyond
    /// its length, which stops the caller's loop.
    /// </summary>
    private static int SkipSubBlocks(byte[] bytes, int index)
    {
        while (index < bytes.Length && bytes[index] != 0)
        {
            index += bytes[index] + 1;
        }

        return index + 1;
    }

    private static void ReportProgress(
        IProgress<MotionExportProgress>? progress,
        string status,
        double fraction,
        bool isIndeterminate = false)
    {
        // A null progress makes this a no-op; fractions are clamped to 0..1 before reporting.
        progress?.Report(new MotionExportProgress(status, Math.Clamp(fraction, 0, 1), isIndeterminate));
    }

    /// <summary>
    /// Runs work on a new background thread set to STA, inside a dispatcher loop that exists only
    /// for that one call, and surfaces the result, cancellation or exception through the returned
    /// task.
    /// </summary>
    internal static Task<T> RunOnStaThreadAsync<T>(Func<T> work, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        cancellationToken.ThrowIfCancellationRequested();

        // Continuations run asynchronously, so an awaiting caller never resumes inline on the STA
        // thread while its dispatcher is shutting down.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            // Queued before Dispatcher.Run starts, so the work is the first item the loop
            // executes.
            dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    completion.TrySetResult(work());
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Only cancellation of this token becomes a cancelled task; any other
                    // OperationCanceledException falls through and faults the task.
                    completion.TrySetCanceled(cancellationToken);
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
                finally
                {
                    // Shutdown is queued at Background priority after the work finishes, which
                    // lets Dispatcher.Run return so the thread can end.
                    dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                }
            }));

            try
            {
                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                // TrySetException leaves a result already set by the work untouched.
                completion.TrySetException(ex);
            }
        })
        {
            // A background thread does not keep the process alive if an export is still running at
            // exit.
            IsBackground = true,
            Name = "Dallario.GifExportSta",
        };

        // The apartment state must be set before Start; it cannot be changed once the thread is
        // running.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}

/// <summary>
/// The pixel size is that of the final padded canvas, after any downscaling.
/// </summary>
public sealed record AnimatedGifExportResult(
    int FrameCount,
    int PixelWidth,
    int PixelHeight,
    bool WasScaledDown);

/// <summary>
/// All frames share the reported size; an empty preparation reports 0x0 and not scaled.
/// </summary>
internal sealed record AnimatedGifFramePreparationResult(
    IReadOnlyList<BitmapSource> Frames,
    int PixelWidth,
    int PixelHeight,
    bool WasScaledDown);
