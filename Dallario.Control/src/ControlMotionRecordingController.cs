using System.Windows;
using Dallario.Models;

namespace Dallario;

/// <summary>
/// Owns the control-window side of motion lifecycle state synchronization.
/// </summary>
internal sealed class ControlMotionRecordingController
{
    private readonly ControlWindowWorkflowService _workflowService;
    private readonly ControlWindowLaunchArgumentService _launchArgumentService;
    private readonly IControlMotionRecordingControllerHost _host;

    /// <summary>
    /// Initializes the motion lifecycle controller.
    /// </summary>
    /// <param name="workflowService">Shared workflow logic for client-side state conversion.</param>
    /// <param name="launchArgumentService">Launch-argument service used for stopped-state messaging.</param>
    /// <param name="host">Visual and window state host implementation.</param>
    public ControlMotionRecordingController(
        ControlWindowWorkflowService workflowService,
        ControlWindowLaunchArgumentService launchArgumentService,
        IControlMotionRecordingControllerHost host)
    {
        _workflowService = workflowService ?? throw new ArgumentNullException(nameof(workflowService));
        _launchArgumentService = launchArgumentService ?? throw new ArgumentNullException(nameof(launchArgumentService));
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    /// <summary>
    /// Applies the backend motion-started command to the control host.
    /// </summary>
    /// <param name="command">Decoded launch command for the motion-started state.</param>
    public void ApplyStarted(ControlWindowLaunchCommand command)
    {
        // A start command without a region is ignored entirely, leaving the recording flag
        // unchanged.
        if (command.Region is not Int32Rect region)
        {
            return;
        }

        ControlMotionRecordingWorkflowState state = _workflowService.CreateMotionStartedState(command.ProfileLabel);
        _host.MotionRecordingProfileLabel = state.ProfileLabel;
        _host.MotionRecordingElapsed = state.Elapsed;
        _host.MotionRecordingFrameCount = state.FrameCount;
        // The recording flag is set before the UI refresh so ApplyCaptureSurfaceUi renders the
        // recording surface rather than the still one.
        _host.IsMotionRecording = true;
        _host.RestoreFromCapture();
        _host.ApplyCaptureSurfaceUi();
        // Moves the window only after it is restored, using the recorded region, so it does not
        // cover the area being captured.
        _host.MoveAwayFromRegion(region);
        _host.SetStatusText(state.StatusText);
    }

    /// <summary>
    /// Applies one backend motion-progress update to the active control surface.
    /// </summary>
    /// <param name="command">Decoded progress payload.</param>
    public void ApplyProgress(ControlWindowLaunchCommand command)
    {
        // Progress arriving before a start or after a stop is dropped, so late updates cannot
        // revive the recording display.
        if (!_host.IsMotionRecording)
        {
            return;
        }

        // The profile label is carried over from the start state because progress commands are not
        // read for one.
        ControlMotionRecordingWorkflowState state = _workflowService.CreateMotionProgressState(
            _host.MotionRecordingProfileLabel,
            command.Elapsed,
            command.FrameCount);
        _host.MotionRecordingProfileLabel = state.ProfileLabel;
        _host.MotionRecordingElapsed = state.Elapsed;
        _host.MotionRecordingFrameCount = state.FrameCount;
        _host.ApplyCaptureSurfaceUi();
        _host.SetStatusText(state.StatusText);
    }

    /// <summary>
    /// Applies the backend motion-stopped command and restores the still capture surface.
    /// </summary>
    /// <param name="command">Decoded launch command for the motion-stopped state.</param>
    public void ApplyStopped(ControlWindowLaunchCommand command)
    {
        // Stop is applied unconditionally and resets elapsed time and frame count, so a repeated
        // stop leaves the same idle state.
        _host.IsMotionRecording = false;
        _host.MotionRecordingElapsed = TimeSpan.Zero;
        _host.MotionRecordingFrameCount = 0;
        _host.RestoreFromCapture();
        _host.ApplyCaptureSurfaceUi();
        _host.SetStatusText(_launchArgumentService.CreateMotionStoppedStatusText(command.State, command.Message));
    }
}
