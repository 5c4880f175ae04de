/*
 * Drives review and export of a motion capture inside the editor: it holds the active session, its
 * trim range and the displayed frame index, and it turns user commands into frame loads, markup
 * persistence and export runs. Frame requests from scrubbing, stepping and the playback timer all
 * go through RequestMotionFrameAsync, which clamps the index and either loads the frame or queues
 * it when a load is already running. A finished load applies the frame preview, swaps in that
 * frame's annotations and republishes the review state to the view model. Exports first ask the
 * workflow service to prepare a context, then choose a save path and render MP4 or GIF with a
 * cancellation source that CancelActiveExport can trigger. Work is expected on the UI dispatcher
 * thread, since the playback timer is a DispatcherTimer and view model properties are set
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario;

/// <summary>
/// Owns no session data of its own beyond the mutable properties below; callers such as the host
/// read and write those properties, so they are the shared state between this controller and the
/// rest of the editor.
/// </summary>
internal sealed class EditorMotionController
{
    private readonly MainViewModel _viewModel;
    private readonly IEditorMotionControllerHost _host;
    private readonly IEditorMotionAnnotationSink _annotationSink;
    private readonly IEditorMotionShellStateSink _shellStateSink;
    private readonly CaptureSessionService _captureSessionService;
    private readonly CaptureHandoffService _captureHandoffService;
    private readonly MotionPlaybackReviewService _motionPlaybackReviewService;
    private readonly MotionMarkupSessionService _motionMarkupSessionService;
    private readonly AnnotationSessionService _annotationSessionService;
    private readonly EditorCaptureWorkflowStateService _captureWorkflowStateService;
    private readonly EditorMotionReviewStateService _motionReviewStateService;
    private readonly EditorMotionExportWorkflowService _motionExportWorkflowService;
    private readonly EditorMotionSessionHandoffService _motionSessionHandoffService;
    private readonly EditorMotionFrameMaterializationService _motionFrameMaterializationService;
    private readonly EditorMotionScrubDebounceService _motionScrubDebounceService;
    private readonly MotionExportPresetService _motionExportPresetService;
    private readonly AnimatedGifExportService _animatedGifExportService;
    private readonly MotionMp4ExportService _motionMp4ExportService;
    private readonly WorkflowStatusService _workflowStatusService;
    /// <summary>
    /// Shows the save dialog with the owner window; any result other than true is treated as a
    /// cancel.
    /// </summary>
    private readonly Func<SaveFileDialog, Window?, bool?> _showSaveFileDialog;
    /// <summary>
    /// GIF encoder for already built frames; its int arguments are frame delay in milliseconds and
    /// the preset's maximum output pixel count, in that order.
    /// </summary>
    private readonly Func<IReadOnlyList<BitmapSource>, string, int, int, IProgress<MotionExportProgress>, CancellationToken, Task<AnimatedGifExportResult>> _exportGifAsync;
    private readonly Func<IReadOnlyList<BitmapSource>, string, int, int, IProgress<MotionExportProgress>, CancellationToken, Task<MotionMp4ExportResult>> _exportMp4FramesAsync;
    /// <summary>
    /// MP4 export used when a motion session is active; it receives the session itself, so frame
    /// materialization is left to the delegate.
    /// </summary>
    private readonly Func<MotionCaptureSession, string, int, IProgress<MotionExportProgress>, CancellationToken, Task<MotionMp4ExportResult>> _exportActiveMp4Async;
    /// <summary>
    /// Renders a capture snapshot to a bitmap when export frames are built from capture history
    /// instead of a motion session.
    /// </summary>
    private readonly Func<CaptureSnapshot, BitmapSource> _createExportImage;
    private readonly DispatcherTimer _motionPlaybackTimer;

    internal EditorMotionController(
        MainViewModel viewModel,
        IEditorMotionControllerHost host,
        IEditorMotionAnnotationSink annotationSink,
        IEditorMotionShellStateSink shellStateSink,
        CaptureSessionService captureSessionService,
        CaptureHandoffService captureHandoffService,
        MotionPlaybackReviewService motionPlaybackReviewService,
        MotionMarkupSessionService motionMarkupSessionService,
        AnnotationSessionService annotationSessionService,
        EditorCaptureWorkflowStateService captureWorkflowStateService,
        EditorMotionReviewStateService motionReviewStateService,
        EditorMotionExportWorkflowService motionExportWorkflowService,
        EditorMotionSessionHandoffService motionSessionHandoffService,
        EditorMotionFrameMaterializationService motionFrameMaterializationService,
        EditorMotionScrubDebounceService motionScrubDebounceService,
        MotionExportPresetService motionExportPresetService,
        AnimatedGifExportService animatedGifExportService,
        MotionMp4ExportService motionMp4ExportService,
        WorkflowStatusService workflowStatusService,
        Func<SaveFileDialog, Window?, bool?> showSaveFileDialog,
        Func<IReadOnlyList<BitmapSource>, string, int, int, IProgress<MotionExportProgress>, CancellationToken, Task<AnimatedGifExportResult>> exportGifAsync,
        Func<IReadOnlyList<BitmapSource>, string, int, int, IProgress<MotionExportProgress>, CancellationToken, Task<MotionMp4ExportResult>> exportMp4FramesAsync,
        Func<MotionCaptureSession, string, int, IProgress<MotionExportProgress>, CancellationToken, Task<MotionMp4ExportResult>> exportActiveMp4Async,
        Func<CaptureSnapshot, BitmapSource> createExportImage)
    {
        // Every dependency is required, so a missing one fails here at construction, not on the
        // first command that needs it.
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _annotationSink = annotationSink ?? throw new ArgumentNullException(nameof(annotationSink));
        _shellStateSink = shellStateSink ?? throw new ArgumentNullException(nameof(shellStateSink));
        _captureSessionService = captureSessionService ?? throw new ArgumentNullException(nameof(captureSessionService));
        _captureHandoffService = captureHandoffService ?? throw new ArgumentNullException(nameof(captureHandoffService));
        _motionPlaybackReviewService = motionPlaybackReviewService ?? throw new ArgumentNullException(nameof(motionPlaybackReviewService));
        _motionMarkupSessionService = motionMarkupSessionService ?? throw new ArgumentNullException(nameof(motionMarkupSessionService));
        _annotationSessionService = annotationSessionService ?? throw new ArgumentNullException(nameof(annotationSessionService));
        _captureWorkflowStateService = captureWorkflowStateService ?? throw new ArgumentNullException(nameof(captureWorkflowStateService));
        _motionReviewStateService = motionReviewStateService ?? throw new ArgumentNullException(nameof(motionReviewStateService));
        _motionExportWorkflowService = motionExportWorkflowService ?? throw new ArgumentNullException(nameof(motionExportWorkflowService));
        _motionSessionHandoffService = motionSessionHandoffService ?? throw new ArgumentNullException(nameof(motionSessionHandoffService));
        _motionFrameMaterializationService = motionFrameMaterializationService ?? throw new ArgumentNullException(nameof(motionFrameMaterializationService));
        _motionScrubDebounceService = motionScrubDebounceService ?? throw new ArgumentNullException(nameof(motionScrubDebounceService));
        _motionExportPresetService = motionExportPresetService ?? throw new ArgumentNullException(nameof(motionExportPresetService));
        _animatedGifExportService = animatedGifExportService ?? throw new ArgumentNullException(nameof(animatedGifExportService));
        _motionMp4ExportService = motionMp4ExportService ?? throw new ArgumentNullException(nameof(motionMp4ExportService));
        _workflowStatusService = workflowStatusService ?? throw new ArgumentNullException(nameof(workflowStatusService));
        _showSaveFileDialog = showSaveFileDialog ?? throw new ArgumentNullException(nameof(showSaveFileDialog));
        _exportGifAsync = exportGifAsync ?? throw new ArgumentNullException(nameof(exportGifAsync));
        _exportMp4FramesAsync = exportMp4FramesAsync ?? throw new ArgumentNullException(nameof(exportMp4FramesAsync));
        _exportActiveMp4Async = exportActiveMp4Async ?? throw new ArgumentNullException(nameof(exportActiveMp4Async));
        _createExportImage = createExportImage ?? throw new ArgumentNullException(nameof(createExportImage));

        // Background priority lets input and rendering run before ticks; the 120 ms interval is
        // only a starting value, since TogglePlaybackAsync resets it from the session before each
        // start.
        _motionPlaybackTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(120)
        };
        _motionPlaybackTimer.Tick += MotionPlaybackTimer_Tick;
    }

    /// <summary>
    /// Null means no motion session; most commands below return early in that case.
    /// </summary>
    internal MotionCaptureSession? ActiveSession { get; set; }
    /// <summary>
    /// May stay null until GetActiveTrimRange first fills it with a full range and keeps it
    /// coerced.
    /// </summary>
    internal MotionTrimRange? ActiveTrimRange { get; set; }
    /// <summary>
    /// Exists only while ExportMotionAsync runs; the finally block there disposes it and sets it
    /// back to null.
    /// </summary>
    internal CancellationTokenSource? MotionExportCancellationSource { get; set; }
    /// <summary>
    /// Holds only the latest frame requested while a load was running; earlier queued requests are
    /// overwritten and never loaded.
    /// </summary>
    internal int? PendingMotionFrameIndex { get; set; }
    internal int ActiveFrameIndex { get; set; }
    internal bool IsMotionExportInProgress { get; set; }
    internal bool IsMotionFrameLoadInProgress { get; set; }
    /// <summary>
    /// Set while UpdateReviewState writes ScrubValue, so HandleScrubValueChangedAsync ignores that
    /// programmatic change instead of starting a frame request.
    /// </summary>
    internal bool SuppressMotionScrubValueChanged { get; set; }

    /// <summary>
    /// The async void handler lets a DispatcherTimer tick await the frame load; ticks that arrive
    /// while a load runs are dropped by HandlePlaybackTickAsync.
    /// </summary>
    private async void MotionPlaybackTimer_Tick(object? sender, EventArgs e)
    {
        await HandlePlaybackTickAsync();
    }

    /// <summary>
    /// Adopts a handed-off session with its trim range and workflow state; unlike the review-state
    /// overload it leaves ActiveFrameIndex and stored markup unchanged.
    /// </summary>
    internal void ActivateSession(EditorMotionSessionHandoffState handoffState)
    {
        ArgumentNullException.ThrowIfNull(handoffState);

        ActiveSession = handoffState.Session;
        ActiveTrimRange = handoffState.TrimRange;
        ApplyMotionSessionWorkflowState(handoffState.WorkflowState);
    }

    /// <summary>
    /// Restores a saved review so its values cannot point outside the session.
    /// </summary>
    internal void ActivateSession(EditorMotionSessionReviewState reviewState)
    {
        ArgumentNullException.ThrowIfNull(reviewState);

        ActiveSession = reviewState.Session;
        ActiveTrimRange = _motionPlaybackReviewService.CoerceTrimRange(reviewState.Session, reviewState.TrimRange);
        // Clamps into the session's frame range, e.g. 10 frames and a saved index of 15 gives 9;
        // with 0 frames Math.Max keeps the upper bound at 0, so the index becomes 0.
        ActiveFrameIndex = Math.Clamp(reviewState.ActiveFrameIndex, 0, Math.Max(0, reviewState.Session.FrameCount - 1));
        _motionMarkupSessionService.RestoreFrameMarkup(reviewState.FrameMarkup);
        ApplyMotionSessionWorkflowState(_captureWorkflowStateService.CreateForMotionSession(reviewState.Session));
    }

    /// <summary>
    /// Returns null with no session; otherwise snapshots everything
    /// ActivateSession(EditorMotionSessionReviewState) needs to restore it.
    /// </summary>
    internal EditorMotionSessionReviewState? CaptureActiveSessionReviewState()
    {
        if (ActiveSession is null)
        {
            return null;
        }

        // Stores the annotations now on the canvas under the current frame first, so
        // ExportFrameMarkup below includes edits not yet persisted.
        PersistActiveMotionFrameMarkup();

        // Prefers the image already shown in the workspace and only reloads the frame from the
        // handoff files when none is displayed.
        var activeFrameImage = _viewModel.Workspace.LastCaptureImage
            ?? _captureHandoffService.LoadMotionFrame(ActiveSession, ActiveFrameIndex).Image;
        return new EditorMotionSessionReviewState(
            ActiveSession,
            GetActiveTrimRange(),
            ActiveFrameIndex,
            _motionMarkupSessionService.ExportFrameMarkup(),
            activeFrameImage);
    }

    internal void OpenMotionExportPicker()
    {
        // The picker checks for a running export before opening. ExportMotionAsync checks again
        // so the direct export methods do not start a second export while one is running.
        if (IsMotionExportInProgress)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Pending", "A motion export is already in progress."));
            return;
        }

        // Preparation yields the summary and presets the popup shows; a failure leaves the popup
        // closed and reports why.
        if (!TryPrepareMotionExport(out var preparation, out var failureMessage))
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Motion export", failureMessage ?? "No capture is available yet."));
            return;
        }

        _host.SetMotionExportPresentation(preparation.Summary, preparation.Presets);
        _host.SetMotionExportPopupOpen(true);
    }

    /// <summary>
    /// Parameterless form always opens the save dialog instead of reusing the last saved path.
    /// </summary>
    internal Task ExportDefaultMotionAsync()
    {
        return ExportDefaultMotionAsync(alwaysPromptForTarget: true);
    }

    internal async Task ExportDefaultMotionAsync(bool alwaysPromptForTarget)
    {
        // This preparation only picks the preset; ExportMotionAsync prepares again against the
        // state current at that point.
        if (!TryPrepareMotionExport(out var preparation, out var failureMessage))
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Save", failureMessage ?? "No capture is available yet."));
            return;
        }

        // A recommended MP4 preset wins; failing that the first MP4 preset in list order is used,
        // and GIF presets are never chosen here.
        var preset = preparation.Presets.FirstOrDefault(candidate => candidate.Format == MotionExportFormat.Mp4 && candidate.IsRecommended)
            ?? preparation.Presets.FirstOrDefault(candidate => candidate.Format == MotionExportFormat.Mp4);
        if (preset is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Save", "No MP4 export preset is available for the current motion capture."));
            return;
        }

        await ExportMotionAsync(preset, alwaysPromptForTarget);
    }

    internal async Task ExportGifAsync()
    {
        if (!TryPrepareMotionExport(out var preparation, out var failureMessage))
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Export GIF", failureMessage ?? "No capture is available yet."));
            return;
        }

        // Takes the first GIF preset in list order, recommended or not.
        var preset = preparation.Presets.FirstOrDefault(candidate => candidate.Format == MotionExportFormat.Gif);
        if (preset is null)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Export GIF", "No GIF export preset is available for the current capture."));
            return;
        }

        await ExportMotionAsync(preset, alwaysPromptForTarget: true);
    }

    /// <summary>
    /// Runs one export end to end: guard, preparation, preset evaluation, target path, render,
    /// status; openPickerAfterExport reopens the picker only after a successful export.
    /// </summary>
    internal async Task ExportMotionAsync(MotionExportPreset preset, bool alwaysPromptForTarget = true, bool openPickerAfterExport = false)
    {
        ArgumentNullException.ThrowIfNull(preset);

        if (IsMotionExportInProgress)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Pending", "A motion export is already in progress."));
            return;
        }

        if (!TryPrepareMotionExport(out var preparation, out var failureMessage))
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Motion export", failureMessage ?? "No capture is available yet."));
            return;
        }

        var context = preparation.Context;

        // A blocked preset stops here with an Attention status, before any save dialog appears.
        var exportEvaluation = _motionExportWorkflowService.EvaluatePreset(context, preset);
        if (exportEvaluation.IsBlocked)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus(
                "Attention",
                exportEvaluation.Message ?? "GIF export is intentionally limited for this motion selection."));
            return;
        }

        // With alwaysPromptForTarget false the last saved path is reused when its extension
        // matches the preset; an empty result falls through to the dialog below.
        string? targetPath = alwaysPromptForTarget
            ? null
            : TryGetReusableMotionSavePath(preset);

        // A dialog cancel already reported its own Canceled status inside
        // TryPromptForMotionSavePath, so this only returns.
        if (string.IsNullOrWhiteSpace(targetPath) &&
            !TryPromptForMotionSavePath(preset, context.ExportedAt, out targetPath))
        {
            return;
        }

        // Set only after the file is written, so the finally block reopens the picker only after a
        // success, not after a failure or cancel.
        var exported = false;
        try
        {
            // The busy flag and cancellation source are created inside the try so the finally
            // block always clears them, even if setup throws.
            IsMotionExportInProgress = true;
            MotionExportCancellationSource = new CancellationTokenSource();
            _viewModel.Motion.IsExportInProgress = true;
            ApplyMotionExportProgress(new MotionExportProgress($"Preparing {preset.Label}...", 0.02));
            _host.ApplyWorkflowStatus(new WorkflowStatus("Pending", $"Exporting {preset.Label}."));

            // Progress<T> posts each report to the synchronization context current when it is
            // constructed, so progress callbacks from background work reach the view model on this
            // thread.
            var progress = new Progress<MotionExportProgress>(ApplyMotionExportProgress);

            if (preset.Format == MotionExportFormat.Mp4)
            {
                // With no active session the frames are built from capture history and encoded by
                // the frame-based MP4 delegate; with a session the whole session goes to the
                // active-session delegate.
                var mp4Result = ActiveSession is null
                    ? await _exportMp4FramesAsync(
                        await _motionFrameMaterializationService.BuildExportFramesAsync(
                            context,
                            ActiveSession,
                            ActiveSession is null ? MotionTrimRange.Empty : GetActiveTrimRange(),
                            _captureSessionService.CaptureHistory,
                            _captureSessionService.LastCapture,
                            _createExportImage,
                            progress,
                            MotionExportCancellationSource.Token),
                        targetPath!,
                        context.FrameDelayMs,
                        preset.MaxOutputPixels,
                        progress,
                        MotionExportCancellationSource.Token)
                    : await _exportActiveMp4Async(
                        ActiveSession,
                        targetPath!,
                        preset.MaxOutputPixels,
                        progress,
                        MotionExportCancellationSource.Token);

                // Recording the path lets a later export with alwaysPromptForTarget false reuse it
                // when the extension matches.
                _viewModel.Workspace.LastSavedFilePath = targetPath;
                _host.ApplyWorkflowStatus(new WorkflowStatus(
                    "Saved",
                    $"{preset.Label} exported as MP4 at {mp4Result.PixelWidth} x {mp4Result.PixelHeight}."));
                exported = true;
                // Returning from inside try still runs the finally block, so cleanup and the
                // optional picker reopen happen for MP4 as well.
                return;
            }

            // GIF always goes through frame materialization, using the trim range only when a
            // session is active.
            var frames = await _motionFrameMaterializationService.BuildExportFramesAsync(
                context,
                ActiveSession,
                ActiveSession is null ? MotionTrimRange.Empty : GetActiveTrimRange(),
                _captureSessionService.CaptureHistory,
                _captureSessionService.LastCapture,
                _createExportImage,
                progress,
                MotionExportCancellationSource.Token);
            var gifResult = await _exportGifAsync(
                frames,
                targetPath!,
                context.FrameDelayMs,
                preset.MaxOutputPixels,
                progress,
                MotionExportCancellationSource.Token);
            _viewModel.Workspace.LastSavedFilePath = targetPath;
            _ = _motionExportPresetService.CreateGifTimingNote(context.FrameDelayMs);
            _host.ApplyWorkflowStatus(new WorkflowStatus(
                "Saved",
                $"{preset.Label} exported as GIF at {gifResult.PixelWidth} x {gifResult.PixelHeight}."));
            exported = true;
        }
        catch (OperationCanceledException)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Canceled", $"{preset.Label} export was canceled."));
        }
        catch (Exception exception)
        {
            _host.ApplyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Motion export", exception.Message));
        }
        finally
        {
            // Cleanup runs in this order so IsMotionExportInProgress is false before
            // OpenMotionExportPicker checks it; otherwise the reopened picker would report an
            // export already in progress.
            MotionExportCancellationSource?.Dispose();
            MotionExportCancellationSource = null;
            IsMotionExportInProgress = false;
            ResetMotionExportProgress();
            if (exported && openPickerAfterExport)
            {
                OpenMotionExportPicker();
            }
        }
    }

    /// <summary>
    /// Playback is stopped first so the timer cannot move the active frame while the trim boundary
    /// is taken from it.
    /// </summary>
    internal async Task SetTrimStartAsync()
    {
        if (ActiveSession is null)
        {
            return;
        }

        StopPlayback();
        ActiveTrimRange = _motionPlaybackReviewService.SetTrimStart(
            ActiveSession,
            ActiveTrimRange,
            ActiveFrameIndex);
        // Moves the displayed frame inside the new range when it now falls outside, or just
        // refreshes the review state.
        await SnapActiveFrameIntoTrimRangeAsync();
        _host.ApplyWorkflowStatus(new WorkflowStatus("Review", "Trim-in point updated for the current motion session."));
    }

    internal async Task SetTrimEndAsync()
    {
        if (ActiveSession is null)
        {
            return;
        }

        StopPlayback();
        ActiveTrimRange = _motionPlaybackReviewService.SetTrimEnd(
            ActiveSession,
            ActiveTrimRange,
            ActiveFrameIndex);
        await SnapActiveFrameIntoTrimRangeAsync();
        _host.ApplyWorkflowStatus(new WorkflowStatus("Review", "Trim-out point updated for the current motion session."));
    }

    /// <summary>
    /// Restores a range covering every frame of the session, then snaps the displayed frame as the
    /// trim setters do.
    /// </summary>
    internal async Task ResetTrimAsync()
    {
        if (ActiveSession is null)
        {
            return;
        }

        StopPlayback();
        ActiveTrimRange = _motionPlaybackReviewService.CreateFullTrimRange(ActiveSession);
        await SnapActiveFrameIntoTrimRangeAsync();
        _host.ApplyWorkflowStatus(new WorkflowStatus("Review", "Motion trim reset to the full session."));
    }

    /// <summary>
    /// Safe to call with no export running; the null-conditional makes it a no-op then.
    /// </summary>
    internal void CancelActiveExport()
    {
        MotionExportCancellationSource?.Cancel();
    }

    /// <summary>
    /// Toggles between paused and playing; nothing happens without a session or when the view model
    /// says review is not possible.
    /// </summary>
    internal async Task TogglePlaybackAsync()
    {
        if (ActiveSession is null || !_viewModel.Motion.CanReview)
        {
            return;
        }

        if (_viewModel.Motion.IsPlaybackActive)
        {
            StopPlayback();
            _host.ApplyWorkflowStatus(new WorkflowStatus("Review", "Motion preview paused."));
            return;
        }

        // Uses the session's recommended delay with a floor of 1 ms, e.g. 66 gives a 66 ms
        // interval while 0 or a negative delay gives 1 ms, since a zero interval would fire on
        // every dispatcher pass.
        _motionPlaybackTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, ActiveSession.RecommendedFrameDelayMs));
        _viewModel.Motion.IsPlaybackActive = true;
        _motionPlaybackTimer.Start();
        _host.ApplyWorkflowStatus(new WorkflowStatus("Review", "Motion preview is playing inside the editor."));
        await Task.CompletedTask;
    }

    /// <summary>
    /// Stops the timer and clears the view model flag together, so HandlePlaybackTickAsync also
    /// ignores a tick already queued.
    /// </summary>
    internal void StopPlayback()
    {
        _motionPlaybackTimer.Stop();
        _viewModel.Motion.IsPlaybackActive = false;
    }

    /// <summary>
    /// Positive step moves forward, negative moves back; the review service applies loop mode and
    /// the trim range to pick the next index.
    /// </summary>
    internal async Task StepFrameAsync(int step)
    {
        if (ActiveSession is null || ActiveSession.FrameCount == 0)
        {
            return;
        }

        var nextIndex = _motionPlaybackReviewService.StepFrameIndex(
            ActiveSession,
            ActiveFrameIndex,
            step,
            _viewModel.Motion.IsPlaybackLoopEnabled,
            GetActiveTrimRange());
        await RequestMotionFrameAsync(nextIndex);
    }

    /// <summary>
    /// Stops playback and hands the rounded index to the debounce service, so rapid slider moves
    /// end in one frame load.
    /// </summary>
    internal async Task HandleScrubValueChangedAsync(double value)
    {
        if (SuppressMotionScrubValueChanged || ActiveSession is null)
        {
            return;
        }

        // Math.Round uses banker's rounding by default, e.g. 4.6 gives 5 and 2.5 gives 2.
        var requestedIndex = (int)Math.Round(value);
        // A value that rounds to the shown frame changes nothing, so no request is scheduled.
        if (requestedIndex == ActiveFrameIndex)
        {
            return;
        }

        StopPlayback();
        await _motionScrubDebounceService.ScheduleAsync(
            requestedIndex,
            RequestMotionFrameAsync);
    }

    /// <summary>
    /// Advances playback by one frame per tick; a tick is skipped while a load runs, so playback
    /// slows to load speed instead of queuing frames.
    /// </summary>
    internal async Task HandlePlaybackTickAsync()
    {
        if (ActiveSession is null || !_viewModel.Motion.IsPlaybackActive || IsMotionFrameLoadInProgress)
        {
            return;
        }

        var trimRange = GetActiveTrimRange();
        var nextIndex = _motionPlaybackReviewService.StepFrameIndex(
            ActiveSession,
            ActiveFrameIndex,
            1,
            _viewModel.Motion.IsPlaybackLoopEnabled,
            trimRange);
        // Without looping, a step that returns the current index means the end of the trim range,
        // so playback stops with a status instead of reloading the same frame.
        if (!_viewModel.Motion.IsPlaybackLoopEnabled && nextIndex == ActiveFrameIndex)
        {
            StopPlayback();
            _host.ApplyWorkflowStatus(new WorkflowStatus("Review", "Motion preview reached the end of the current trim range."));
            return;
        }

        await RequestMotionFrameAsync(nextIndex);
    }

    /// <summary>
    /// Single entry point for frame changes; it clamps the index, persists markup for the frame
    /// being left and either loads now or queues the request.
    /// </summary>
    internal async Task RequestMotionFrameAsync(
        int requestedIndex,
        CancellationToken cancellationToken = default)
    {
        if (ActiveSession is null || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // A token that cannot be canceled, such as the default, marks a direct request, so any
        // scheduled scrub request is canceled and cannot later replace this frame.
        if (!cancellationToken.CanBeCanceled)
        {
            _motionScrubDebounceService.CancelPending();
        }

        // Keeps the index inside the session and active trim range before it is compared or
        // queued.
        var clampedIndex = _motionPlaybackReviewService.CoerceFrameIndex(
            ActiveSession,
            requestedIndex,
            GetActiveTrimRange());
        // While a load runs only the newest index is kept, e.g. loading frame 3 while 5 and then 8
        // are requested loads 8 next and never 5.
        if (IsMotionFrameLoadInProgress)
        {
            PendingMotionFrameIndex = clampedIndex;
            return;
        }

        // Annotations on the canvas belong to the current frame, so they are stored before
        // ApplyMotionFrame replaces them with the next frame's markup.
        if (clampedIndex != ActiveFrameIndex)
        {
            PersistActiveMotionFrameMarkup();
        }

        await LoadMotionFrameAsync(ActiveSession, clampedIndex, cancellationToken);
    }

    /// <summary>
    /// Loads one frame and applies it only when it still belongs to the active session, then runs
    /// any request queued meanwhile.
    /// </summary>
    internal async Task LoadMotionFrameAsync(
        MotionCaptureSession session,
        int frameIndex,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        IsMotionFrameLoadInProgress = true;
        try
        {
            try
            {
                var state = await _motionSessionHandoffService.LoadFrameAsync(session, frameIndex, cancellationToken);
                // A load that ends after cancellation or after the session was released or
                // replaced is dropped, so a stale frame never overwrites the current one.
                if (!cancellationToken.IsCancellationRequested && ReferenceEquals(session, ActiveSession))
                {
                    ApplyMotionFrame(state);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }
        finally
        {
            // The flag is cleared before the queued request runs; otherwise
            // RequestMotionFrameAsync would see a load in progress and queue the index again.
            IsMotionFrameLoadInProgress = false;

            if (ReferenceEquals(session, ActiveSession) &&
                PendingMotionFrameIndex is { } nextFrameIndex)
            {
                PendingMotionFrameIndex = null;
                // A queued index equal to the frame just shown needs no reload.
                if (nextFrameIndex != ActiveFrameIndex)
                {
                    await RequestMotionFrameAsync(nextFrameIndex);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds every motion review field of the view model from one state object, so counts, trim
    /// bounds, labels and markup summary stay consistent.
    /// </summary>
    internal void UpdateReviewState()
    {
        var state = _motionReviewStateService.Create(
            ActiveSession,
            ActiveSession is null ? null : GetActiveTrimRange(),
            ActiveFrameIndex,
            _viewModel.Motion.IsPlaybackActive,
            _captureSessionService.CaptureHistoryCount);

        _viewModel.Motion.HasActiveSession = state.HasActiveMotionSession;
        _viewModel.Motion.IsPlaybackActive = state.IsMotionPlaybackActive;
        _viewModel.Motion.FrameCount = state.MotionFrameCount;
        _viewModel.Motion.FrameIndex = state.MotionFrameIndex;
        _viewModel.Motion.TrimStartFrameIndex = state.MotionTrimStartFrameIndex;
        _viewModel.Motion.TrimEndFrameIndex = state.MotionTrimEndFrameIndex;
        _viewModel.Motion.TrimSummary = state.MotionTrimSummary;
        _viewModel.Motion.ScrubMaximum = state.MotionScrubMaximum;
        // The try/finally restores the flag even if the setter throws; left set, it would silently
        // ignore every later scrub.
        SuppressMotionScrubValueChanged = true;
        try
        {
            _viewModel.Motion.ScrubValue = state.MotionScrubValue;
        }
        finally
        {
            SuppressMotionScrubValueChanged = false;
        }

        _viewModel.Motion.PlaybackPositionLabel = state.MotionPlaybackPositionLabel;
        _viewModel.Motion.PlaybackSummary = state.MotionPlaybackSummary;
        ApplyMotionMarkupPresentation(state.MotionMarkupSummary);
        _viewModel.CanExportMotion = state.CanExportMotion;
        _shellStateSink.RefreshSessionContextPresentation();
    }

    /// <summary>
    /// Refreshes only the markup summary, overlays and markers, without touching the scrub and trim
    /// fields.
    /// </summary>
    internal void RefreshMarkupState()
    {
        ApplyMotionMarkupPresentation(_motionReviewStateService.Create(
            ActiveSession,
            ActiveSession is null ? null : GetActiveTrimRange(),
            ActiveFrameIndex,
            _viewModel.Motion.IsPlaybackActive,
            _captureSessionService.CaptureHistoryCount).MotionMarkupSummary);
    }

    internal void PersistActiveFrameMarkup()
    {
        PersistActiveMotionFrameMarkup();
    }

    /// <summary>
    /// Writes the trimmed frames to temporary files, encodes them into one MP4 and removes the
    /// temporary directory whether encoding succeeds, fails or is canceled.
    /// </summary>
    internal async Task<MotionMp4ExportResult> ExportActiveMotionSessionAsMp4Async(
        MotionCaptureSession session,
        string mp4Path,
        int maxOutputPixels,
        IProgress<MotionExportProgress> progress,
        CancellationToken cancellationToken)
    {
        // The trim range comes from the controller's active session state, not from the session
        // argument.
        var trimRange = GetActiveTrimRange();
        var (framePaths, temporaryDirectory) = await _motionFrameMaterializationService.BuildActiveMotionExportFramePathsAsync(
            session,
            trimRange,
            progress,
            cancellationToken);

        // Output size follows the image shown in the workspace when there is one, e.g. a displayed
        // 1920 x 1080 image sets 1920 x 1080; otherwise the session bounds are used.
        var outputWidth = _viewModel.Workspace.LastCaptureImage?.PixelWidth ?? session.Bounds.Width;
        var outputHeight = _viewModel.Workspace.LastCaptureImage?.PixelHeight ?? session.Bounds.Height;

        try
        {
            return await _motionMp4ExportService.ExportAsync(
                framePaths,
                mp4Path,
                outputWidth,
                outputHeight,
                session.RecommendedFrameDelayMs,
                maxOutputPixels,
                progress,
                cancellationToken);
        }
        finally
        {
            _motionFrameMaterializationService.TryDeleteTemporaryDirectory(temporaryDirectory);
        }
    }

    /// <summary>
    /// Tears down the active session; with deleteFiles true the session's handoff files are removed
    /// after state is reset.
    /// </summary>
    internal void ReleaseActiveSession(bool deleteFiles)
    {
        if (ActiveSession is null)
        {
            return;
        }

        // Pending scrubs, a running export and playback are stopped before the session is cleared,
        // so none of them acts on it afterwards; loads already running are dropped by the session
        // check in LoadMotionFrameAsync.
        _motionScrubDebounceService.CancelPending();
        CancelActiveExport();
        StopPlayback();

        // The descriptor is captured first because the file deletion below needs it after
        // ActiveSession is set to null.
        var descriptor = ActiveSession.Descriptor;
        ActiveSession = null;
        ActiveTrimRange = null;
        PendingMotionFrameIndex = null;
        ActiveFrameIndex = 0;
        _motionMarkupSessionService.Clear();
        _annotationSessionService.Clear();
        _annotationSink.ClearSelection();
        // Pushes the empty state to the view model so the review controls reflect that no session
        // is open.
        UpdateReviewState();

        if (deleteFiles)
        {
            _captureHandoffService.TryDeleteHandoffFiles(descriptor);
        }
    }

    /// <summary>
    /// True when the range excludes frames at either end, e.g. with 10 frames a range of 0 to 9
    /// gives false and 2 to 9 gives true; empty sessions count as untrimmed.
    /// </summary>
    internal bool IsActiveMotionTrimmed()
    {
        if (ActiveSession is null || ActiveSession.FrameCount == 0)
        {
            return false;
        }

        var trimRange = GetActiveTrimRange();
        return trimRange.StartFrameIndex > 0 || trimRange.EndFrameIndex < ActiveSession.FrameCount - 1;
    }

    /// <summary>
    /// Has a side effect: creates a full range when none exists and writes the coerced range back
    /// to ActiveTrimRange on every call, so later reads of the property see the corrected range.
    /// </summary>
    internal MotionTrimRange GetActiveTrimRange()
    {
        if (ActiveSession is null)
        {
            return MotionTrimRange.Empty;
        }

        ActiveTrimRange ??= _motionPlaybackReviewService.CreateFullTrimRange(ActiveSession);
        ActiveTrimRange = _motionPlaybackReviewService.CoerceTrimRange(ActiveSession, ActiveTrimRange);
        return ActiveTrimRange;
    }

    /// <summary>
    /// Copies one progress report into the view model; it is the callback target of the
    /// Progress&lt;T&gt; built in ExportMotionAsync.
    /// </summary>
    internal void ApplyMotionExportProgress(MotionExportProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        _viewModel.Motion.ExportProgressLabel = progress.Status;
        _viewModel.Motion.ExportProgressValue = progress.Fraction;
        _viewModel.Motion.IsExportProgressIndeterminate = progress.IsIndeterminate;
    }

    /// <summary>
    /// Also clears the view model's export busy flag that ExportMotionAsync sets, returning the
    /// progress display to its idle text.
    /// </summary>
    internal void ResetMotionExportProgress()
    {
        _viewModel.Motion.IsExportInProgress = false;
        _viewModel.Motion.IsExportProgressIndeterminate = false;
        _viewModel.Motion.ExportProgressValue = 0;
        _viewModel.Motion.ExportProgressLabel = "No motion export running.";
    }

    /// <summary>
    /// Returns false after reporting a Canceled status when the dialog is not confirmed; path is
    /// then meaningless and callers must check the result.
    /// </summary>
    private bool TryPromptForMotionSavePath(MotionExportPreset preset, DateTimeOffset exportedAt, out string path)
    {
        // The last saved path is reused only when its extension fits this preset; its folder and
        // name then seed the dialog.
        var initialPath = TryGetReusableMotionSavePath(preset);
        var initialDirectory = string.IsNullOrWhiteSpace(initialPath)
            ? null
            : Path.GetDirectoryName(initialPath);
        var dialog = new SaveFileDialog
        {
            Title = $"Export {preset.Label}",
            AddExtension = true,
            DefaultExt = preset.FileExtension,
            Filter = preset.FileFilter,
            InitialDirectory = string.IsNullOrWhiteSpace(initialDirectory)
                ? _host.GetInitialSaveDirectory()
                : initialDirectory,
            FileName = string.IsNullOrWhiteSpace(initialPath)
                ? CreateMotionExportFileName(preset, exportedAt)
                : Path.GetFileName(initialPath),
            OverwritePrompt = true
        };

        if (_showSaveFileDialog(dialog, _host.OwnerWindow) != true)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Canceled", $"{preset.Label} export was canceled."));
            path = null!;
            return false;
        }

        path = dialog.FileName;
        return true;
    }

    /// <summary>
    /// Returns the last saved path when its extension equals the preset's, ignoring case, e.g. a
    /// path ending in .MP4 matches .mp4; anything else returns null.
    /// </summary>
    private string? TryGetReusableMotionSavePath(MotionExportPreset preset)
    {
        var candidate = _viewModel.Workspace.LastSavedFilePath;
        return string.Equals(Path.GetExtension(candidate), preset.FileExtension, StringComparison.OrdinalIgnoreCase)
            ? candidate
            : null;
    }

    /// <summary>
    /// Applies session-level workspace state; it replaces LastSavedFilePath, which changes what
    /// TryGetReusableMotionSavePath will reuse.
    /// </summary>
    private void ApplyMotionSessionWorkflowState(EditorMotionSessionWorkflowState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        _viewModel.Motion.HasActiveSession = state.HasActiveMotionSession;
        _viewModel.Workspace.LastCaptureSummary = state.LastCaptureSummary;
        _viewModel.Workspace.LastSavedFilePath = state.LastSavedFilePath;
        _shellStateSink.RefreshSessionContextPresentation();
    }

    /// <summary>
    /// Applies a loaded frame in a fixed order: the index first, then preview and history strip,
    /// then that frame's markup, and the review state last so it reflects the new index and
    /// annotations.
    /// </summary>
    private void ApplyMotionFrame(EditorMotionFrameLoadState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        ActiveFrameIndex = state.FrameIndex;
        _shellStateSink.ResetOcrState();
        ApplyCapturePreviewState(state.PreviewState);
        _host.RefreshCaptureHistoryStrip();
        LoadMotionFrameMarkup(state.FrameIndex);
        _shellStateSink.RefreshCompareState();
        UpdateReviewState();
    }

    /// <summary>
    /// Marks the workspace as having a capture and shows the frame image at its surface size, then
    /// asks the host to refresh the viewport.
    /// </summary>
    private void ApplyCapturePreviewState(EditorCapturePreviewState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        _viewModel.Workspace.HasCapture = true;
        _viewModel.Workspace.LastCaptureImage = state.LastCaptureImage;
        _viewModel.Workspace.CaptureSurfaceWidth = state.CaptureSurfaceWidth;
        _viewModel.Workspace.CaptureSurfaceHeight = state.CaptureSurfaceHeight;
        _host.ScheduleCaptureViewportRefresh();
    }

    /// <summary>
    /// Passes the trim range only with an active session; without one, the workflow service
    /// prepares from capture history and the last capture.
    /// </summary>
    private bool TryPrepareMotionExport(out EditorMotionExportPreparation preparation, out string? failureMessage)
    {
        return _motionExportWorkflowService.TryPrepare(
            ActiveSession,
            ActiveSession is null ? null : GetActiveTrimRange(),
            _captureSessionService.CaptureHistory,
            _captureSessionService.LastCapture,
            out preparation,
            out failureMessage);
    }

    /// <summary>
    /// Keeps the displayed frame inside the active trim range after the range changes.
    /// </summary>
    private async Task SnapActiveFrameIntoTrimRangeAsync()
    {
        if (ActiveSession is null)
        {
            return;
        }

        var trimRange = GetActiveTrimRange();
        var snappedIndex = _motionPlaybackReviewService.CoerceFrameIndex(
            ActiveSession,
            ActiveFrameIndex,
            trimRange);
        // Nothing is loaded in this case, so the review state is refreshed here; the load path
        // refreshes it through ApplyMotionFrame.
        if (snappedIndex == ActiveFrameIndex)
        {
            UpdateReviewState();
            return;
        }

        await RequestMotionFrameAsync(snappedIndex);
    }

    /// <summary>
    /// Stores the canvas annotations under ActiveFrameIndex, then refreshes guides and the markup
    /// summary; it does nothing without a session.
    /// </summary>
    private void PersistActiveMotionFrameMarkup()
    {
        if (ActiveSession is null)
        {
            return;
        }

        _motionMarkupSessionService.StoreFrameMarkup(
            ActiveFrameIndex,
            _annotationSessionService.Annotations);
        _shellStateSink.RefreshGuideState();
        RefreshMarkupState();
    }

    /// <summary>
    /// Selection and any draft annotation are cleared before the annotation set is replaced, so
    /// neither refers to the previous frame's annotations.
    /// </summary>
    private void LoadMotionFrameMarkup(int frameIndex)
    {
        _annotationSink.ClearSelection();
        _annotationSink.CancelDraftAnnotation();
        _annotationSessionService.ReplaceAll(_motionMarkupSessionService.GetFrameAnnotations(frameIndex));
    }

    /// <summary>
    /// With no session the overlays and timeline markers are emptied; otherwise they are rebuilt
    /// for the current frame and the full frame count.
    /// </summary>
    private void ApplyMotionMarkupPresentation(string summary)
    {
        _viewModel.Motion.MarkupSummary = summary;

        if (ActiveSession is null)
        {
            _viewModel.Motion.VisibleOverlayAnnotations = Array.Empty<AnnotationRenderEntry>();
            _viewModel.Motion.TimelineMarkers = Array.Empty<MotionTimelineMarker>();
            return;
        }

        _viewModel.Motion.VisibleOverlayAnnotations = _motionMarkupSessionService.GetCarryoverOverlayEntries(
            ActiveSession,
            ActiveFrameIndex);
        _viewModel.Motion.TimelineMarkers = _motionMarkupSessionService.BuildTimelineMarkers(
            ActiveSession.FrameCount);
    }

    /// <summary>
    /// MP4 presets use the MP4 service's default name; every other format uses the GIF service's
    /// default name.
    /// </summary>
    private string CreateMotionExportFileName(MotionExportPreset preset, DateTimeOffset exportedAt)
    {
        return preset.Format == MotionExportFormat.Mp4
            ? _motionMp4ExportService.CreateDefaultFileName(exportedAt)
            : _animatedGifExportService.CreateDefaultFileName(exportedAt);
    }
}
