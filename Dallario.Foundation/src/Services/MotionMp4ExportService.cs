/*
 * Turns a list of captured frames into an MP4 by checking the input, fitting the frame size to a
 * pixel budget with even sides, and passing a single encoding request to a pluggable platform
 * encoder. The bitmap overload first gets prepared frames and their size from
 * AnimatedGifExportService.PrepareFrames. It writes them as numbered PNGs into a fresh temporary
 * folder, then hands the paths to the path overload, and deletes the folder in a finally block.
 * Progress is split into bands: PNG writing reports 0.05–0.30, and the path overload's reports,
 * including the platform's, are mapped into 0.35–1.0. Folders left under the temporary root can be
 * removed later with CleanupStaleTemporaryExports.
 */
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;
using WinRT;
using Dallario.Models;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using WindowsRandomAccessStream = Windows.Storage.Streams.IRandomAccessStream;
using WindowsRandomAccessStreamReference = Windows.Storage.Streams.RandomAccessStreamReference;

namespace Dallario.Services;

/// <summary>
/// Encodes captured motion frames as a playable MP4 through the platform's video encoder.
/// </summary>
public sealed class MotionMp4ExportService
{
    /// <summary>
    /// Two-hour age that callers can pass as the maxAge argument of CleanupStaleTemporaryExports.
    /// </summary>
    public static readonly TimeSpan DefaultTemporaryExportMaxAge = TimeSpan.FromHours(2);

    private readonly IMotionMp4ExportPlatform _platform;

    public MotionMp4ExportService() : this(null) { }

    /// <summary>
    /// Lets a different encoder platform be supplied; a null argument falls back to the WinRT
    /// implementation.
    /// </summary>
    internal MotionMp4ExportService(IMotionMp4ExportPlatform? platform = null)
    {
        _platform = platform ?? new WinRtMotionMp4ExportPlatform();
    }

    /// <summary>
    /// The invariant culture keeps the timestamp digits and pattern the same in every locale; the
    /// time is formatted in exportedAt's own offset, without converting it to UTC.
    /// </summary>
    public string CreateDefaultFileName(DateTimeOffset exportedAt)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"dallario-session-{exportedAt:yyyyMMdd-HHmmss}.mp4");

    public async Task<MotionMp4ExportResult> ExportAsync(
        IReadOnlyList<BitmapSource> frames,
        string mp4Path,
        int frameDelayMs = 450,
        int maxOutputPixels = 1600000,
        IProgress<MotionExportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(frames);
        if (frames.Count < 2) throw new InvalidOperationException("At least two frames are required.");
        if (string.IsNullOrWhiteSpace(mp4Path)) throw new ArgumentException("A target MP4 path is required.", nameof(mp4Path));
        if (frameDelayMs <= 0) throw new ArgumentOutOfRangeException(nameof(frameDelayMs), "The frame delay must be greater than zero.");
        if (maxOutputPixels <= 0) throw new ArgumentOutOfRangeException(nameof(maxOutputPixels), "The maximum output pixel budget must be greater than zero.");

        // GetDirectoryName gives no usable folder for a bare file name, so nothing is created and
        // the path resolves against the current directory.
        var outputDirectory = Path.GetDirectoryName(mp4Path);
        if (!string.IsNullOrWhiteSpace(outputDirectory)) Directory.CreateDirectory(outputDirectory);

        // Supplies the frames to encode, their common pixel size and whether they were scaled
        // down; the path overload below receives that size.
        AnimatedGifFramePreparationResult preparation = AnimatedGifExportService.PrepareFrames(
            frames,
            maxOutputPixels);
        // Created before the try, so a failure here leaves no folder to clean up.
        string temporaryDirectory = CreateTemporaryFrameDirectory();
        try
        {
            IReadOnlyList<string> framePaths = WritePreparedFrames(
                preparation.Frames,
                temporaryDirectory,
                progress,
                cancellationToken);
            // The path overload applies DetermineOutputBounds again with the same budget, so
            // frames already within budget can still lose one pixel per side to make it even.
            MotionMp4ExportResult result = await ExportAsync(
                framePaths,
                mp4Path,
                preparation.PixelWidth,
                preparation.PixelHeight,
                frameDelayMs,
                maxOutputPixels,
                ScaleProgress(progress, 0.35, 1.0),
                cancellationToken);
            // The result reports a resize if either the frame preparation or the even-size/budget
            // step changed the size.
            return result with { WasResized = result.WasResized || preparation.WasScaledDown };
        }
        finally { TryDeleteTemporaryDirectory(temporaryDirectory); }
    }

    public async Task<MotionMp4ExportResult> ExportAsync(
        IReadOnlyList<string> framePaths,
        string mp4Path,
        int pixelWidth,
        int pixelHeight,
        int frameDelayMs = 450,
        int maxOutputPixels = 1600000,
        IProgress<MotionExportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(framePaths);
        if (framePaths.Count < 2) throw new InvalidOperationException("At least two frames are required.");
        if (framePaths.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Every source frame path must be a non-empty string.", nameof(framePaths));
        if (string.IsNullOrWhiteSpace(mp4Path)) throw new ArgumentException("A target MP4 path is required.", nameof(mp4Path));
        if (pixelWidth <= 0) throw new ArgumentOutOfRangeException(nameof(pixelWidth), "The pixel width must be greater than zero.");
        if (pixelHeight <= 0) throw new ArgumentOutOfRangeException(nameof(pixelHeight), "The pixel height must be greater than zero.");
        if (frameDelayMs <= 0) throw new ArgumentOutOfRangeException(nameof(frameDelayMs), "The frame delay must be greater than zero.");
        if (maxOutputPixels <= 0) throw new ArgumentOutOfRangeException(nameof(maxOutputPixels), "The maximum output pixel budget must be greater than zero.");

        var outputDirectory = Path.GetDirectoryName(mp4Path);
        if (!string.IsNullOrWhiteSpace(outputDirectory)) Directory.CreateDirectory(outputDirectory);

        // The encoder gets the adjusted size, not the incoming one; the frames on disk keep their
        // own size.
        var outputBounds = DetermineOutputBounds(pixelWidth, pixelHeight, maxOutputPixels);
        ReportProgress(progress, "Preparing MP4 export...", 0.05);

        try
        {
            // The platform's own 0–1 progress is compressed into 0.10–0.98, leaving 0.98–1.0 for
            // the final "finished" report.
            await _platform.ExportAsync(
                new MotionMp4EncodingRequest(
                    framePaths,
                    mp4Path,
                    outputBounds.PixelWidth,
                    outputBounds.PixelHeight,
                    frameDelayMs),
                ScaleProgress(progress, 0.10, 0.98),
                cancellationToken);

            ReportProgress(progress, "MP4 export finished.", 1.0);
        }
        catch
        {
            TryDeletePartialOutputFile(mp4Path);
            throw;
        }

        // FrameCount is the number of input paths, and WasResized reflects only this overload's
        // bounds step.
        return new MotionMp4ExportResult(
            framePaths.Count,
            outputBounds.PixelWidth,
            outputBounds.PixelHeight,
            outputBounds.WasAdjusted);
    }

    /// <summary>
    /// Worked case: 1920×1080 is 2,073,600 pixels, over the default 1,600,000. The scale is
    /// sqrt(1600000/2073600) ≈ 0.8784, which floors to 1686×948 (1,598,328 pixels). A size within
    /// budget such as 1001×751 only loses a pixel per odd side, giving 1000×750 with WasAdjusted
    /// true.
    /// </summary>
    internal static MotionMp4OutputBounds DetermineOutputBounds(int pixelWidth,
                                                                int pixelHeight,
                                                                int maxOutputPixels = 1600000)
    {
        if (pixelWidth <= 0) throw new ArgumentOutOfRangeException(nameof(pixelWidth), "The pixel width must be greater than zero.");
        if (pixelHeight <= 0) throw new ArgumentOutOfRangeException(nameof(pixelHeight), "The pixel height must be greater than zero.");
        if (maxOutputPixels <= 0) throw new ArgumentOutOfRangeException(nameof(maxOutputPixels), "The maximum output pixel budget must be greater than zero.");

        int adjustedWidth = pixelWidth;
        int adjustedHeight = pixelHeight;
        // The product is taken as long so large sizes cannot overflow int before the comparison.
        if ((long)pixelWidth * pixelHeight > maxOutputPixels)
        {
            double scale = Math.Sqrt(maxOutputPixels / ((double)pixelWidth * pixelHeight));
            // Flooring keeps the product at or under the budget, and Math.Max keeps each side at
            // least one pixel for extreme aspect ratios.
            adjustedWidth = Math.Max(1, (int)Math.Floor(pixelWidth * scale));
            adjustedHeight = Math.Max(1, (int)Math.Floor(pixelHeight * scale));
        }

        // Odd sides drop by one to make them even; a side of exactly 1 stays 1. Lowering a side
        // can never push the product back over the budget.
        adjustedWidth = adjustedWidth > 1 && adjustedWidth % 2 != 0 ? adjustedWidth - 1 : adjustedWidth;
        adjustedHeight = adjustedHeight > 1 && adjustedHeight % 2 != 0 ? adjustedHeight - 1 : adjustedHeight;
        bool wasAdjusted = adjustedWidth != pixelWidth || adjustedHeight != pixelHeight;
        return new MotionMp4OutputBounds(adjustedWidth, adjustedHeight, wasAdjusted);
    }

    /// <summary>
    /// A GUID in "N" form (32 hex digits) gives each export its own folder, so exports running at
    /// the same time do not share frame files.
    /// </summary>
    private static string CreateTemporaryFrameDirectory()
    {
        string root = ResolveTemporaryExportRoot();
        Directory.CreateDirectory(root);
        string directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Returns how many folders were deleted. Suppose maxAge is two hours and now is 12:00: the
    /// cutoff is 10:00, a folder last written at 09:59 or exactly 10:00 is deleted, and one written
    /// at 10:01 is kept.
    /// </summary>
    public static int CleanupStaleTemporaryExports(
        TimeSpan maxAge,
        string? rootDirectory = null,
        DateTimeOffset? nowUtc = null)
    {
        if (maxAge <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(maxAge), "The maximum age must be greater than zero.");

        string root = ResolveTemporaryExportRoot(rootDirectory);
        if (!Directory.Exists(root))
            return 0;

        DateTimeOffset cutoffUtc = (nowUtc ?? DateTimeOffset.UtcNow) - maxAge;
        int deletedCount = 0;
        // Only direct subfolders of the root are checked; loose files in the root are never
        // touched.
        foreach (string directory in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
        {
            try
            {
                // Uses the folder's own last-write time, which changes when entries are added to
                // or removed from it directly.
                if (Directory.GetLastWriteTimeUtc(directory) > cutoffUtc.UtcDateTime)
                    continue;

                Directory.Delete(directory, recursive: true);
                deletedCount++;
            }
            catch (Exception ex)
            {
                // A folder that cannot be checked or deleted is logged and skipped, so the
                // remaining folders are still processed and the count includes only successes.
                RunLog.Error(
                    nameof(MotionMp4ExportService),
                    $"Failed to clean up stale temporary motion-export directory '{directory}'.",
                    ex);
            }
        }

        return deletedCount;
    }

    private static IReadOnlyList<string> WritePreparedFrames(
        IReadOnlyList<BitmapSource> frames,
        string directory,
        IProgress<MotionExportProgress>? progress,
        CancellationToken cancellationToken)
    {
        var paths = new List<string>(frames.Count);
        for (int index = 0; index < frames.Count; index++)
        {
            // Checked before each frame, so cancellation stops the loop between files and leaves
            // the frames already written for the caller's finally to remove.
            cancellationToken.ThrowIfCancellationRequested();
            string path = Path.Combine(directory, $"frame-{index:000}.png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(frames[index]));
            using FileStream stream = File.Create(path);
            encoder.Save(stream);
            paths.Add(path);
            // With four frames this reports 0.1125, 0.175, 0.2375 and 0.30; the double factor 0.25
            // prevents integer division.
            double fraction = 0.05 + (0.25 * (index + 1) / frames.Count);
            ReportProgress(progress, $"Preparing MP4 frame {index + 1}/{frames.Count}...", fraction);
        }

        return paths;
    }

    /// <summary>
    /// Errors are logged, not thrown, so cleanup in a finally block cannot replace the export's own
    /// exception or result.
    /// </summary>
    private static void TryDeleteTemporaryDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex)
        {
            RunLog.Error(
                nameof(MotionMp4ExportService),
                $"Failed to clean up temporary motion-export directory '{directory}'.",
                ex);
        }
    }

    private static void TryDeletePartialOutputFile(string outputPath)
    {
        try
        {
            if (File.Exists(outputPath)) File.Delete(outputPath);
        }
        catch (Exception ex)
        {
            RunLog.Error(
                nameof(MotionMp4ExportService),
                $"Failed to delete partial MP4 output '{outputPath}'.",
                ex);
        }
    }

    /// <summary>
    /// Temporary frame folders and the stale-folder sweep both use this default root, which is how
    /// the sweep finds leftover export folders.
    /// </summary>
    private static string ResolveTemporaryExportRoot(string? rootDirectory = null)
        => string.IsNullOrWhiteSpace(rootDirectory)
            ? Path.Combine(Path.GetTempPath(), "Dallario", "motion-export")
            : rootDirectory;

    /// <summary>
    /// Returns null when there is no listener, so callees skip reporting. A child fraction of 0.5
    /// in the 0.10–0.98 band becomes 0.54; the status and indeterminate flag pass through
    /// unchanged.
    /// </summary>
    private static IProgress<MotionExportProgress>? ScaleProgress(
        IProgress<MotionExportProgress>? progress,
        double startFraction,
        double endFraction)
        => progress is null
            ? null
            : new Progress<MotionExportProgress>(value =>
            {
                // The incoming fraction is clamped first, so out-of-range child values cannot
                // escape the band.
                double fraction = startFraction + ((endFraction - startFraction) * Math.Clamp(value.Fraction, 0.0, 1.0));
                progress.Report(value with { Fraction = fraction });
            });

    private static void ReportProgress(
        IProgress<MotionExportProgress>? progress,
        string status,
        double fraction,
        bool isIndeterminate = false)
    {
        // Clamps the fraction so listeners always see a value from 0 to 1.
        if (progress is not null)
            progress.Report(new MotionExportProgress(status, Math.Clamp(fraction, 0.0, 1.0), isIndeterminate));
    }
}

/// <summary>
/// WasResized is true when preparation scaled the frames or the final size differs from the
/// incoming size.
/// </summary>
public sealed record MotionMp4ExportResult(
    int FrameCount,
    int PixelWidth,
    int PixelHeight,
    bool WasResized);

/// <summary>
/// PixelWidth and PixelHeight here are the adjusted, even-sided output bounds.
/// </summary>
internal sealed record MotionMp4EncodingRequest(
    IReadOnlyList<string> FramePaths,
    string Mp4Path,
    int PixelWidth,
    int PixelHeight,
    int FrameDelayMs);

internal sealed record MotionMp4OutputBounds(int PixelWidth, int PixelHeight, bool WasAdjusted);
