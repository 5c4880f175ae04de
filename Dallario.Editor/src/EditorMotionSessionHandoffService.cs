/*
 * Turns a motion capture handoff descriptor into state the editor can use, and loads single frames
 * from that session on request. Load asks the capture handoff service for the session, builds a
 * trim range covering the whole session, derives workflow state from it, and adds a success status
 * with a summary message. LoadFrameAsync takes a session, such as one from Load, fetches one frame
 * snapshot on a thread-pool thread, and pairs it with a preview built from that snapshot. The
 * three injected services are the only state shared between calls.
 */
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed record EditorMotionSessionHandoffState(
    MotionCaptureSession Session,
    MotionTrimRange TrimRange,
    EditorMotionSessionWorkflowState WorkflowState,
    WorkflowStatus WorkflowStatus);

internal sealed record EditorMotionFrameLoadState(
    CaptureSnapshot Snapshot,
    int FrameIndex,
    EditorCapturePreviewState PreviewState);

internal sealed class EditorMotionSessionHandoffService
{
    private readonly CaptureHandoffService _captureHandoffService;
    private readonly MotionPlaybackReviewService _motionPlaybackReviewService;
    private readonly EditorCaptureWorkflowStateService _captureWorkflowStateService;

    public EditorMotionSessionHandoffService(
        CaptureHandoffService captureHandoffService,
        MotionPlaybackReviewService motionPlaybackReviewService,
        EditorCaptureWorkflowStateService captureWorkflowStateService)
    {
        // Null services are rejected here, at construction, so Load and LoadFrameAsync can use the
        // fields without checks.
        _captureHandoffService = captureHandoffService
                                 ?? throw new ArgumentNullException(nameof(captureHandoffService));
        _motionPlaybackReviewService = motionPlaybackReviewService
                                       ?? throw new ArgumentNullException(nameof(motionPlaybackReviewService));
        _captureWorkflowStateService = captureWorkflowStateService
                                       ?? throw new ArgumentNullException(nameof(captureWorkflowStateService));
    }

    public EditorMotionSessionHandoffState Load(MotionCaptureHandoffDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        var session = _captureHandoffService.LoadMotionSession(descriptor);
        var trimRange = _motionPlaybackReviewService.CreateFullTrimRange(session);
        var workflowState = _captureWorkflowStateService.CreateForMotionSession(session);

        return new EditorMotionSessionHandoffState(
            session,
            trimRange,
            workflowState,
            new WorkflowStatus("Success", CreateMotionSessionLoadedMessage(session)));
    }

    public async Task<EditorMotionFrameLoadState> LoadFrameAsync(
        MotionCaptureSession session,
        int frameIndex,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Task.Run keeps frame loading off the caller's thread. The token only stops the work if
        // it is cancelled before the work starts; it does not interrupt LoadMotionFrame once it is
        // running. frameIndex is passed through without range checks.
        var snapshot = await Task.Run(
            () => _captureHandoffService.LoadMotionFrame(session, frameIndex),
            cancellationToken);

        return new EditorMotionFrameLoadState(
            snapshot,
            frameIndex,
            _captureWorkflowStateService.CreatePreview(snapshot));
    }

    /// <summary>
    /// The profile label is lowercased with the invariant culture, so the message reads the same in
    /// every locale.
    /// </summary>
    private static string CreateMotionSessionLoadedMessage(MotionCaptureSession session) =>
        $"Loaded {session.FrameCount} motion frames from a {MotionReviewTextFormatter.FormatDuration(session.Duration)} {session.ProfileLabel.ToLowerInvariant()} session ({MotionReviewTextFormatter.FormatOutcome(session.Completion)}).";
}
