using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Dallario.Models;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using WindowsRandomAccessStream = Windows.Storage.Streams.IRandomAccessStream;

namespace Dallario.Services;

/// <summary>
/// Encodes the staged PNG frames as H.264 MP4 through the Windows Runtime media transcoder. Frames
/// are fed one by one from a MediaStreamSource as uncompressed BGRA, scaled to the requested
/// bounds, each shown for the request's frame delay.
/// </summary>
internal sealed class WinRtMotionMp4ExportPlatform : IMotionMp4ExportPlatform
{
    /// <summary>
    /// MF_MT_DEFAULT_STRIDE. A positive stride marks the BGRA rows as top-down; without it Media
    /// Foundation reads uncompressed RGB bottom-up and the video comes out upside down.
    /// </summary>
    private static readonly Guid DefaultStrideAttribute = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    public async Task ExportAsync(
        MotionMp4EncodingRequest request,
        IProgress<MotionExportProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        var width = (uint)request.PixelWidth;
        var height = (uint)request.PixelHeight;
        var frameDuration = TimeSpan.FromMilliseconds(request.FrameDelayMs);
        var frameCount = request.FramePaths.Count;

        var inputProperties = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, width, height);
        inputProperties.FrameRate.Numerator = 1000;
        inputProperties.FrameRate.Denominator = (uint)request.FrameDelayMs;
        inputProperties.Properties[DefaultStrideAttribute] = width * 4;

        var streamSource = new MediaStreamSource(new VideoStreamDescriptor(inputProperties))
        {
            BufferTime = TimeSpan.Zero,
            Duration = frameDuration * frameCount
        };

        // A frame that cannot be read ends the stream early; the failure is kept and thrown once
        // the transcoder has stopped, so a short video is never reported as a success.
        Exception? sampleFailure = null;
        var nextFrameIndex = 0;
        streamSource.SampleRequested += async (_, args) =>
        {
            var deferral = args.Request.GetDeferral();
            try
            {
                if (nextFrameIndex >= frameCount || sampleFailure is not null || cancellationToken.IsCancellationRequested)
                {
                    args.Request.Sample = null;
                    return;
                }

                var frameIndex = nextFrameIndex++;
                args.Request.Sample = await CreateSampleAsync(
                    request.FramePaths[frameIndex],
                    width,
                    height,
                    frameDuration * frameIndex,
                    frameDuration);
            }
            catch (Exception ex)
            {
                sampleFailure = ex;
                args.Request.Sample = null;
            }
            finally
            {
                deferral.Complete();
            }
        };

        var outputProfile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Auto);
        outputProfile.Video.Width = width;
        outputProfile.Video.Height = height;
        outputProfile.Video.FrameRate.Numerator = 1000;
        outputProfile.Video.FrameRate.Denominator = (uint)request.FrameDelayMs;
        outputProfile.Audio = null;

        await using var outputFile = File.Create(request.Mp4Path);
        using WindowsRandomAccessStream outputStream = outputFile.AsRandomAccessStream();
        var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
        var preparedTranscode = await transcoder
            .PrepareMediaStreamSourceTranscodeAsync(streamSource, outputStream, outputProfile)
            .AsTask(cancellationToken);
        if (!preparedTranscode.CanTranscode)
        {
            throw new InvalidOperationException(string.Create(
                CultureInfo.InvariantCulture,
                $"The MP4 encoder cannot encode this motion session ({preparedTranscode.FailureReason})."));
        }

        // The transcoder reports 0 to 100 percent; it becomes the 0 to 1 fraction of this step.
        var transcodeProgress = progress is null
            ? null
            : new Progress<double>(percent => progress.Report(new MotionExportProgress(
                "Encoding MP4...",
                Math.Clamp(percent / 100d, 0d, 1d))));
        await preparedTranscode.TranscodeAsync().AsTask(cancellationToken, transcodeProgress);

        cancellationToken.ThrowIfCancellationRequested();
        if (sampleFailure is not null)
        {
            ExceptionDispatchInfo.Capture(sampleFailure).Throw();
        }
    }

    private static async Task<MediaStreamSample> CreateSampleAsync(
        string framePath,
        uint width,
        uint height,
        TimeSpan timestamp,
        TimeSpan duration)
    {
        await using var frameFile = File.OpenRead(framePath);
        using WindowsRandomAccessStream frameStream = frameFile.AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(frameStream);
        var pixelData = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            new BitmapTransform
            {
                ScaledWidth = width,
                ScaledHeight = height,
                InterpolationMode = BitmapInterpolationMode.Fant
            },
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);

        // Rows are packed at width * 4 bytes, matching the stride declared on the stream.
        var sample = MediaStreamSample.CreateFromBuffer(pixelData.DetachPixelData().AsBuffer(), timestamp);
        sample.Duration = duration;
        return sample;
    }
}
