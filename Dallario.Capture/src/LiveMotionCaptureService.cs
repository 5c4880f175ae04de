using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Progress of a running recording: frames kept so far and the time since the first grab.
/// </summary>
public readonly record struct LiveMotionCaptureProgress(int FrameCount, TimeSpan Elapsed);

/// <summary>
/// How a recording ended. A success always carries the last frame and the persisted session,
/// whatever stopped it; a failure carries only the message.
/// </summary>
public sealed record LiveMotionCaptureResult(
    bool Succeeded,
    string Message,
    MotionCaptureCompletion? Completion,
    CaptureSnapshot? LastFrame,
    MotionCaptureSession? Session);

/// <summary>
/// Records a screen region as a series of PNG frames in a session folder among the hand-off items,
/// with the manifest the Editor loads through <see cref="CaptureHandoffService"/>.
/// </summary>
public sealed class LiveMotionCaptureService
{
    private readonly IScreenCaptureBitmapProvider _bitmapProvider = new GdiScreenCaptureBitmapProvider();
    private readonly CaptureHandoffService _handoffService = new();

    /// <summary>
    /// Grabs the region every profile interval until the token is cancelled (the normal stop), the
    /// session reaches the profile's storage budget, free disk space falls below the profile's
    /// floor, or a grab or write fails. Frames recorded before any of these are kept and handed on;
    /// only a recording that kept no frame fails.
    /// </summary>
    public Task<LiveMotionCaptureResult> CaptureRegionAsync(
        Int32Rect region,
        CancellationToken cancellationToken,
        MotionCaptureProfile profile,
        IProgress<LiveMotionCaptureProgress>? progress)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (region.Width <= 0 || region.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(region), "The motion capture region is empty.");
        }

        // Grabbing and encoding run off the UI thread; the provider's bitmaps are frozen, so the
        // last frame can be used on the UI thread afterwards.
        return Task.Run(() => RecordAsync(region, cancellationToken, profile, progress));
    }

    private async Task<LiveMotionCaptureResult> RecordAsync(
        Int32Rect region,
        CancellationToken cancellationToken,
        MotionCaptureProfile profile,
        IProgress<LiveMotionCaptureProgress>? progress)
    {
        // The session folder sits among the hand-off items, so the start-up sweep of stale
        // hand-off items also removes abandoned recordings.
        var descriptor = _handoffService.CreateMotionSessionDescriptor();
        var sessionDirectory = Path.GetDirectoryName(descriptor.ManifestPath)!;
        var frames = new List<MotionCaptureFrameInfo>();
        var interval = TimeSpan.FromMilliseconds(Math.Max(1, profile.FrameIntervalMs));
        var stopwatch = Stopwatch.StartNew();
        var startedAt = DateTimeOffset.Now;
        long sessionBytes = 0;
        BitmapSource? lastImage = null;
        var lastCapturedAt = startedAt;
        MotionCaptureCompletion completion;
        string message;

        try
        {
            while (true)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    completion = MotionCaptureCompletion.StoppedByUser;
                    message = "Motion capture stopped.";
                    break;
                }

                if (GetAvailableFreeSpace(sessionDirectory) < profile.MinFreeDiskSpaceBytes)
                {
                    completion = MotionCaptureCompletion.LowDiskSpace;
                    message = "Motion capture stopped because free disk space is low.";
                    break;
                }

                var frameStartedAt = stopwatch.Elapsed;
                var capturedAt = DateTimeOffset.Now;
                var image = _bitmapProvider.CaptureBitmap(region);
                var fileName = $"frame-{frames.Count + 1:D5}.png";
                sessionBytes += WriteFrame(image, Path.Combine(sessionDirectory, fileName));
                frames.Add(new MotionCaptureFrameInfo(fileName, capturedAt, (long)frameStartedAt.TotalMilliseconds));
                lastImage = image;
                lastCapturedAt = capturedAt;
                progress?.Report(new LiveMotionCaptureProgress(frames.Count, stopwatch.Elapsed));

                if (sessionBytes >= profile.MaxSessionBytes)
                {
                    completion = MotionCaptureCompletion.StorageBudgetReached;
                    message = "Motion capture reached the storage budget of its profile.";
                    break;
                }

                // The next grab is timed from the start of this one, so encoding time does not
                // stretch the interval.
                var wait = frameStartedAt + interval - stopwatch.Elapsed;
                if (wait > TimeSpan.Zero)
                {
                    try
                    {
                        await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // Seen at the top of the loop as the user's stop.
                    }
                }
            }
        }
        catch (Exception ex) when (frames.Count > 0)
        {
            completion = MotionCaptureCompletion.Interrupted;
            message = "Motion capture was interrupted: " + ex.Message;
        }
        catch (Exception ex)
        {
            TryDeleteDirectory(sessionDirectory);
            return new LiveMotionCaptureResult(false, "Motion capture failed: " + ex.Message, null, null, null);
        }

        if (frames.Count == 0 || lastImage is null)
        {
            TryDeleteDirectory(sessionDirectory);
            return new LiveMotionCaptureResult(false, completion == MotionCaptureCompletion.LowDiskSpace
                ? "Motion capture could not start because free disk space is low."
                : "Motion capture ended before any frame was recorded.", completion, null, null);
        }

        var session = new MotionCaptureSession(
            descriptor,
            region,
            startedAt,
            DateTimeOffset.Now,
            profile.FrameIntervalMs,
            profile.Key,
            profile.Label,
            profile.Description,
            sessionBytes,
            profile.MaxSessionBytes,
            profile.MinFreeDiskSpaceBytes,
            completion,
            message,
            frames);
        try
        {
            _handoffService.SaveMotionSession(session);
        }
        catch (Exception ex)
        {
            TryDeleteDirectory(sessionDirectory);
            return new LiveMotionCaptureResult(false, "Motion capture could not be saved: " + ex.Message, completion, null, null);
        }

        var lastFrame = new CaptureSnapshot(lastImage, CaptureMode.Motion, region, lastCapturedAt);
        return new LiveMotionCaptureResult(true, message, completion, lastFrame, session);
    }

    private static long WriteFrame(BitmapSource image, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }

        return new FileInfo(path).Length;
    }

    private static long GetAvailableFreeSpace(string directory)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(directory));
        return string.IsNullOrEmpty(root) ? long.MaxValue : new DriveInfo(root).AvailableFreeSpace;
    }

    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
