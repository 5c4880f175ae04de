using Dallario.Services;

namespace Dallario.Tests.Control;

/// <summary>
/// Dallario.Capture reports a running recording with --motion-recording-started (optional profile
/// label) and --motion-recording-progress (frames, elapsed ms); Control shows the status line and
/// the summary chip from them.
/// </summary>
public sealed class ControlMotionRecordingTests
{
    [Fact]
    public void Started_and_progress_reports_give_the_recording_status()
    {
        var presentation = new MotionRecordingPresentationService();
        var workflow = new ControlWindowWorkflowService(
            new MotionCaptureProfileService(),
            presentation,
            new RepeatableStillCaptureRequestService());

        // A start report without a label names the default profile.
        var started = workflow.CreateMotionStartedState(null);
        Assert.Equal("Balanced", started.ProfileLabel);
        Assert.Equal("Recording Balanced motion capture...", started.StatusText);

        var progress = workflow.CreateMotionProgressState("Smooth", TimeSpan.FromMilliseconds(12_500), 240);
        Assert.Equal("Recording: Smooth · 00:12 · 240 frames", progress.StatusText);

        // Hours appear only past one hour; an empty label leaves time and frames.
        Assert.Equal("1:02:03 · 1 frame", presentation.CreateSummary(string.Empty, new TimeSpan(1, 2, 3), 1));
    }
}
