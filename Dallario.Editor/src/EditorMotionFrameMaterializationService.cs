using System.Windows.Media.Imaging;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Turns what the motion export should contain into frames: the still history as export images,
/// or the trimmed frames of a motion session with their frame markup flattened in. Flattening
/// draws with WPF visuals, so the frames are built on the calling (UI) thread, yielding between
/// frames.
/// </summary>
internal sealed class EditorMotionFrameMaterializationService
{
    private readonly CaptureHandoffService _captureHandoffService;
    private readonly MotionMarkupSessionService _motionMarkupSessionService;
    private readonly AnnotationRenderService _annotationRenderService;
    private readonly CaptureFileService _captureFileService;

    public EditorMotionFrameMaterializationService(
        CaptureHandoffService captureHandoffService,
        MotionMarkupSessionService motionMarkupSessionService,
        AnnotationRenderService annotationRenderService,
        CaptureFileService captureFileService)
    {
        _captureHandoffService = captureHandoffService ?? throw new ArgumentNullException(nameof(captureHandoffService));
        _motionMarkupSessionService = motionMarkupSessionService ?? throw new ArgumentNullException(nameof(motionMarkupSessionService));
        _annotationRenderService = annotationRenderService ?? throw new ArgumentNullException(nameof(annotationRenderService));
        _captureFileService = captureFileService ?? throw new ArgumentNullException(nameof(captureFileService));
    }

    /// <summary>
    /// Without a session every still in the history becomes one export image; with a session each
    /// frame of the trim range is loaded and flattened with its markup.
    /// </summary>
    public async Task<IReadOnlyList<BitmapSource>> BuildExportFramesAsync(
        EditorMotionExportContext context,
        MotionCaptureSession? session,
        MotionTrimRange trimRange,
        IReadOnlyList<CaptureSnapshot> captureHistory,
        CaptureSnapshot? lastCapture,
        Func<CaptureSnapshot, BitmapSource> createExportImage,
        IProgress<MotionExportProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(captureHistory);
        ArgumentNullException.ThrowIfNull(createExportImage);
        ArgumentNullException.ThrowIfNull(progress);

        var frames = new List<BitmapSource>();
        if (session is null)
        {
            for (var index = 0; index < captureHistory.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                frames.Add(createExportImage(captureHistory[index]));
                ReportFrameProgress(progress, index, captureHistory.Count);
                await Task.Yield();
            }

            return frames;
        }

        for (var frameIndex = trimRange.StartFrameIndex; frameIndex <= trimRange.EndFrameIndex; frameIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            frames.Add(CreateFlattenedFrame(session, frameIndex));
            ReportFrameProgress(progress, frameIndex - trimRange.StartFrameIndex, trimRange.FrameCount);
            await Task.Yield();
        }

        return frames;
    }

    /// <summary>
    /// Writes the flattened trim-range frames as PNGs into a new temporary folder under the motion
    /// export root, which startup cleanup also sweeps. The folder is removed again when building
    /// fails or is cancelled; after success the caller deletes it.
    /// </summary>
    public async Task<(IReadOnlyList<string> FramePaths, string TemporaryDirectory)> BuildActiveMotionExportFramePathsAsync(
        MotionCaptureSession session,
        MotionTrimRange trimRange,
        IProgress<MotionExportProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(progress);

        var temporaryDirectory = Path.Combine(Path.GetTempPath(), "Dallario", "motion-export", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporaryDirectory);
        try
        {
            var framePaths = new List<string>(Math.Max(0, trimRange.FrameCount));
            for (var frameIndex = trimRange.StartFrameIndex; frameIndex <= trimRange.EndFrameIndex; frameIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var framePath = Path.Combine(temporaryDirectory, $"frame-{framePaths.Count:00000}.png");
                _captureFileService.SaveAsPng(CreateFlattenedFrame(session, frameIndex), framePath);
                framePaths.Add(framePath);
                ReportFrameProgress(progress, framePaths.Count - 1, trimRange.FrameCount);
                await Task.Yield();
            }

            return (framePaths, temporaryDirectory);
        }
        catch
        {
            TryDeleteTemporaryDirectory(temporaryDirectory);
            throw;
        }
    }

    /// <summary>
    /// Best effort: a folder that cannot be removed is logged and left for startup cleanup.
    /// </summary>
    public void TryDeleteTemporaryDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(EditorMotionFrameMaterializationService), $"Failed to delete temporary motion-export folder '{path}'.", exception);
        }
    }

    private BitmapSource CreateFlattenedFrame(MotionCaptureSession session, int frameIndex)
    {
        var frame = _captureHandoffService.LoadMotionFrame(session, frameIndex);
        return _annotationRenderService.Flatten(
            frame.Image,
            _motionMarkupSessionService.GetRenderEntriesForFrame(session, frameIndex));
    }

    private static void ReportFrameProgress(IProgress<MotionExportProgress> progress, int completedIndex, int frameCount)
    {
        var fraction = 0.05 + (0.25 * (completedIndex + 1) / Math.Max(1, frameCount));
        progress.Report(new MotionExportProgress($"Preparing frame {completedIndex + 1}/{frameCount}...", fraction));
    }
}
