/*
 * Copies workflow state from the capture, guide, motion, OCR and comparison session services into
 * the main view model, so the editor shell always shows the current session. Each refresh or apply
 * method asks a state service to build a state object from live session data, copies its fields
 * onto view-model sections, and most paths end by rebuilding the session context (window title,
 * title, detail, badges). The class also owns two pieces of still-session state, the current
 * project path and an unsaved-changes flag, which feed that context. The host supplies the active
 * motion session, the trim range and window actions. Motion code calls back in through the sink
 * interface.
 */
using System.Windows.Media.Imaging;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario;

internal sealed class EditorShellStateController : IEditorMotionShellStateSink
{
    private readonly MainViewModel _viewModel;
    private readonly IEditorShellStateControllerHost _host;
    private readonly CapturePresentationService _capturePresentationService;
    private readonly CaptureSessionService _captureSessionService;
    private readonly GuideAuthoringSessionService _guideAuthoringSessionService;
    private readonly MotionMarkupSessionService _motionMarkupSessionService;
    private readonly EditorComparisonWorkflowStateService _comparisonWorkflowStateService;
    private readonly EditorGuideWorkflowStateService _guideWorkflowStateService;
    private readonly EditorOcrReviewStateService _ocrReviewStateService;
    private readonly EditorSessionContextPresentationService _sessionContextPresentationService;
    /// <summary>
    /// Title a guide draft falls back to after a reset; it is never blank because the constructor
    /// substitutes a fixed title for null or whitespace input.
    /// </summary>
    private readonly string _defaultGuideDocumentTitle;
    /// <summary>
    /// Unsaved-changes flag for still sessions only; MarkStillSessionDirty refuses to set it during
    /// a motion session or before any capture exists.
    /// </summary>
    private bool _hasUnsavedStillSessionChanges;
    /// <summary>
    /// Path of the still project the session is tied to; null means none, and it feeds the session
    /// context presentation.
    /// </summary>
    private string? _currentStillProjectPath;

    internal EditorShellStateController(
        MainViewModel viewModel,
        IEditorShellStateControllerHost host,
        CapturePresentationService capturePresentationService,
        CaptureSessionService captureSessionService,
        GuideAuthoringSessionService guideAuthoringSessionService,
        MotionMarkupSessionService motionMarkupSessionService,
        EditorComparisonWorkflowStateService comparisonWorkflowStateService,
        EditorGuideWorkflowStateService guideWorkflowStateService,
        EditorOcrReviewStateService ocrReviewStateService,
        EditorSessionContextPresentationService sessionContextPresentationService,
        string defaultGuideDocumentTitle)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _capturePresentationService = capturePresentationService ?? throw new ArgumentNullException(nameof(capturePresentationService));
        _captureSessionService = captureSessionService ?? throw new ArgumentNullException(nameof(captureSessionService));
        _guideAuthoringSessionService = guideAuthoringSessionService ?? throw new ArgumentNullException(nameof(guideAuthoringSessionService));
        _motionMarkupSessionService = motionMarkupSessionService ?? throw new ArgumentNullException(nameof(motionMarkupSessionService));
        _comparisonWorkflowStateService = comparisonWorkflowStateService ?? throw new ArgumentNullException(nameof(comparisonWorkflowStateService));
        _guideWorkflowStateService = guideWorkflowStateService ?? throw new ArgumentNullException(nameof(guideWorkflowStateService));
        _ocrReviewStateService = ocrReviewStateService ?? throw new ArgumentNullException(nameof(ocrReviewStateService));
        _sessionContextPresentationService = sessionContextPresentationService ?? throw new ArgumentNullException(nameof(sessionContextPresentationService));
        _defaultGuideDocumentTitle = string.IsNullOrWhiteSpace(defaultGuideDocumentTitle)
            ? "Dallario Guide"
            : defaultGuideDocumentTitle;
        // The view model's guide step list is pointed at the authoring service's Steps once, here;
        // nothing else in this class assigns it again.
        _viewModel.Workspace.GuideSteps = _guideAuthoringSessionService.Steps;
    }

    internal string? CurrentStillProjectPath => _currentStillProjectPath;

    internal bool HasUnsavedStillSessionChanges => _hasUnsavedStillSessionChanges;

    /// <summary>
    /// Passing refreshPresentation false lets a caller change the path and the dirty flag together
    /// and then rebuild the session context once.
    /// </summary>
    internal void SetCurrentStillProjectPath(string? projectPath, bool refreshPresentation = true)
    {
        _currentStillProjectPath = projectPath;

        if (refreshPresentation)
        {
            RefreshSessionContextPresentation();
        }
    }

    internal void ResetOcrState()
    {
        // The pending state replaces any earlier OCR result in the view model, so stale extracted
        // text is not left visible.
        ApplyOcrReviewState(_ocrReviewStateService.CreatePending());
    }

    internal void ApplySuccessfulOcrResult(Models.OcrExtractionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        ApplyOcrReviewState(_ocrReviewStateService.CreateSuccess(result));
    }

    internal void ApplyFailedOcrResult()
    {
        ApplyOcrReviewState(_ocrReviewStateService.CreateFailure());
    }

    internal void ApplyStillCaptureWorkflowState(EditorStillCaptureWorkflowState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // The preview checkpoint flag is cleared before the new capture state is applied, whatever
        // the incoming state holds.
        _viewModel.Workspace.IsCapturePreviewCheckpointActive = false;
        _viewModel.Workspace.HasCapture = state.HasCapture;
        _viewModel.Motion.HasActiveSession = state.HasActiveMotionSession;
        _viewModel.Workspace.LastCaptureImage = state.LastCaptureImage;
        _viewModel.Workspace.CaptureSurfaceWidth = state.CaptureSurfaceWidth;
        _viewModel.Workspace.CaptureSurfaceHeight = state.CaptureSurfaceHeight;
        _viewModel.Workspace.LastCaptureSummary = state.LastCaptureSummary;
        _viewModel.Workspace.LastSavedFilePath = state.LastSavedFilePath;
        // The capture surface size may have changed, so the host is asked to refresh the viewport;
        // the session context is then rebuilt because capture and motion flags feed it.
        _host.ScheduleCaptureViewportRefresh();
        RefreshSessionContextPresentation();
    }

    /// <summary>
    /// Only the OCR panel is updated; the session context is not rebuilt because none of these
    /// fields are inputs to it.
    /// </summary>
    internal void ApplyOcrReviewState(EditorOcrReviewState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        _viewModel.Ocr.ExtractedText = state.ExtractedText;
        _viewModel.Ocr.CanCopyExtractedText = state.CanCopyExtractedText;
        _viewModel.Ocr.HasResult = state.HasOcrResult;
        _viewModel.Ocr.IsInProgress = state.IsOcrInProgress;
        _viewModel.Ocr.IsReviewVisible = state.IsOcrReviewVisible;
        _viewModel.Ocr.Summary = state.OcrSummary;
    }

    internal void RefreshCompareState()
    {
        // The service receives the current compare flag and returns its own; that returned value
        // overwrites the view model's flag and is pushed to the host, so both stay in step.
        var compareState = _comparisonWorkflowStateService.Create(
            _host.ActiveMotionSession is not null,
            _captureSessionService.PreviousCapture,
            _viewModel.Workspace.IsCompareMode);

        _viewModel.Workspace.HasComparisonCapture = compareState.HasComparisonCapture;
        _viewModel.Workspace.ComparisonCaptureImage = compareState.ComparisonCaptureImage;
        _viewModel.Workspace.ComparisonSummary = compareState.ComparisonSummary;
        _viewModel.Workspace.IsCompareMode = compareState.IsCompareMode;
        _host.SetCompareMode(compareState.IsCompareMode);
        RefreshSessionContextPresentation();
    }

    internal void RefreshGuideState()
    {
        // Motion sessions take a separate branch; the still-session guide sync, reset and
        // selection steps below never run while a motion session is active.
        if (_host.ActiveMotionSession is { } motionSession)
        {
            var motionTrimRange = _host.GetActiveMotionTrimRange();
            // Counts annotated frames inside the inclusive trim range: with trim 10..20 and
            // annotated frames {5, 10, 15, 21}, only 10 and 15 count, giving 2.
            var motionAnnotatedFrameCount = _motionMarkupSessionService
                .GetAnnotatedFrameIndices()
                .Count(index => index >= motionTrimRange.StartFrameIndex && index <= motionTrimRange.EndFrameIndex);
            var motionGuideState = _guideWorkflowStateService.CreateForMotionSession(
                motionSession,
                motionTrimRange,
                motionAnnotatedFrameCount);

            if (motionGuideState.ShouldCloseGuideBuilder)
            {
                _host.CloseGuideBuilderWindow(suppressStatus: true);
            }

            ApplyGuideWorkflowState(motionGuideState);
            // Return here so the still-session guide logic below is skipped.
            return;
        }

        // Steps are synced from capture history first, so the step count passed to the state
        // service matches the current captures.
        SyncGuideAuthoringState();
        var state = _guideWorkflowStateService.CreateForStillSession(
            _guideAuthoringSessionService.StepCount,
            _captureSessionService.CaptureHistoryCount);
        ApplyGuideWorkflowState(state);

        if (state.ShouldResetGuideDocument)
        {
            // The draft title and subtitle are reset before the builder window closes; returning
            // here also skips the selection sync, since there is no draft left to select in.
            ResetGuideDocumentDraft();
            _host.CloseGuideBuilderWindow(suppressStatus: true);
            return;
        }

        if (state.ShouldSyncGuideSelection)
        {
            _host.SyncGuideBuilderSelectionIfOpen();
        }
    }

    /// <summary>
    /// The caller's delegate renders the image for each step; the last capture is passed along with
    /// it to the authoring service.
    /// </summary>
    internal IReadOnlyList<GuideExportStep> BuildGuideExportSteps(Func<CaptureSnapshot, BitmapSource> createExportImage)
    {
        ArgumentNullException.ThrowIfNull(createExportImage);
        return _guideAuthoringSessionService.BuildExportSteps(_captureSessionService.LastCapture, createExportImage);
    }

    internal bool MoveGuideStepUp(GuideDraftStep step)
    {
        // State is refreshed and the session marked dirty only when the step actually moved; a
        // false result leaves everything untouched.
        var moved = _guideAuthoringSessionService.MoveUp(step);
        if (moved)
        {
            RefreshGuideState();
            MarkStillSessionDirty();
        }

        return moved;
    }

    internal bool MoveGuideStepDown(GuideDraftStep step)
    {
        var moved = _guideAuthoringSessionService.MoveDown(step);
        if (moved)
        {
            RefreshGuideState();
            MarkStillSessionDirty();
        }

        return moved;
    }

    internal bool RemoveGuideStep(GuideDraftStep step)
    {
        // On a successful removal the guide state is refreshed, the session is marked dirty and
        // the status bar names the removed step by its badge label.
        var removed = _guideAuthoringSessionService.Remove(step);
        if (removed)
        {
            RefreshGuideState();
            MarkStillSessionDirty();
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", $"{step.StepBadgeLabel} was removed from the guide builder."));
        }

        return removed;
    }

    internal void ResetGuideDocumentDraft()
    {
        _viewModel.Workspace.GuideDocumentTitle = _defaultGuideDocumentTitle;
        _viewModel.Workspace.GuideDocumentSubtitle = string.Empty;
    }

    internal void SetStillSessionDirty(bool isDirty, bool refreshPresentation = true)
    {
        _hasUnsavedStillSessionChanges = isDirty;

        if (refreshPresentation)
        {
            RefreshSessionContextPresentation();
        }
    }

    /// <summary>
    /// A no-op during a motion session or before any capture exists, so only still sessions with
    /// content can become dirty; clearing the flag goes through SetStillSessionDirty(false).
    /// </summary>
    internal void MarkStillSessionDirty()
    {
        if (_host.ActiveMotionSession is not null || !_viewModel.Workspace.HasCapture)
        {
            return;
        }

        SetStillSessionDirty(true);
    }

    internal void RefreshSessionContextPresentation()
    {
        // ShouldIncludeDate inspects the whole capture history to decide whether timestamps in the
        // context need a date as well as a time.
        var state = _sessionContextPresentationService.Create(
            _captureSessionService.CurrentCapture,
            _captureSessionService.CurrentCaptureIndex,
            _captureSessionService.CaptureHistoryCount,
            EditorCaptureTimestampPresentation.ShouldIncludeDate(_captureSessionService.CaptureHistory),
            _currentStillProjectPath,
            _hasUnsavedStillSessionChanges,
            _viewModel.Workspace.IsCompareMode,
            _viewModel.Workspace.HasComparisonCapture,
            _host.ActiveMotionSession,
            _host.IsActiveMotionTrimmed(),
            _viewModel.Motion.ActionSummary);

        _viewModel.SessionContext.WindowTitle = state.WindowTitle;
        _viewModel.SessionContext.Title = state.Title;
        _viewModel.SessionContext.Detail = state.Detail;
        _viewModel.SessionContext.Badges = state.Badges;
    }

    internal string CreateGuideSuggestedTitle(CaptureSnapshot snapshot, int stepNumber)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Example: step number 3 gives "Step 3: " followed by the formatted capture mode.
        return $"Step {stepNumber}: {_capturePresentationService.FormatMode(snapshot.Mode)}";
    }

    internal string CreateGuideStepSummary(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Invariant culture keeps the number formatting fixed; the capture time is converted to
        // local time, giving for example "<mode> · 1920 x 1080 px · 14:05:09".
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{_capturePresentationService.FormatMode(snapshot.Mode)} · {snapshot.Bounds.Width} x {snapshot.Bounds.Height} px · {snapshot.CapturedAt.ToLocalTime():HH:mm:ss}");
    }

    private void SyncGuideAuthoringState()
    {
        // The two formatters are handed over as delegates so the authoring service can title and
        // summarise the steps it derives from the capture history.
        _guideAuthoringSessionService.SyncFromCaptures(
            _captureSessionService.CaptureHistory,
            CreateGuideSuggestedTitle,
            CreateGuideStepSummary);
    }

    private void ApplyGuideWorkflowState(EditorGuideWorkflowState state)
    {
        _viewModel.Workspace.CanOpenGuideBuilder = state.CanOpenGuideBuilder;
        _viewModel.Workspace.CanExportGuide = state.CanExportGuide;
        // Motion labels and the motion export flag are also applied here, so a guide refresh
        // updates the motion panel too.
        _viewModel.CanExportMotion = state.CanExportMotion;
        _viewModel.Workspace.CanResetGuide = state.CanResetGuide;
        _viewModel.Workspace.GuideSessionItemCount = state.GuideSessionItemCount;
        _viewModel.Workspace.GuideBuilderSummary = state.GuideBuilderSummary;
        _viewModel.Motion.SessionCountLabel = state.MotionSessionCountLabel;
        _viewModel.Motion.ActionSummary = state.MotionActionSummary;
        _viewModel.Workspace.GuideSummary = state.GuideSummary;
        // The motion action summary written just above is an input to the session context, so the
        // context must be rebuilt after it changes.
        RefreshSessionContextPresentation();
    }

    /// <summary>
    /// The explicit interface members forward to the internal methods, so code holding only the
    /// sink can trigger refreshes without reaching the rest of this class.
    /// </summary>
    void IEditorMotionShellStateSink.RefreshGuideState()
        => RefreshGuideState();

    void IEditorMotionShellStateSink.RefreshCompareState()
        => RefreshCompareState();

    void IEditorMotionShellStateSink.RefreshSessionContextPresentation()
        => RefreshSessionContextPresentation();

    void IEditorMotionShellStateSink.ResetOcrState()
        => ResetOcrState();
}
