using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Editor;

/// <summary>
/// The trim and step rules as the motion controller calls them, over their frame-count form (a
/// MotionCaptureSession holds a WPF Int32Rect, so a session cannot be built on Linux).
/// </summary>
public sealed class MotionPlaybackReviewServiceTests
{
    [Fact]
    public void Trim_moves_one_edge_and_keeps_start_before_end()
    {
        var full = MotionPlaybackReviewService.CreateFullTrimRange(10);
        Assert.Equal(new MotionTrimRange(0, 9), full);
        Assert.Equal(full, MotionPlaybackReviewService.CoerceTrimRange(10, null));
        Assert.False(MotionPlaybackReviewService.HasTrim(10, full));

        var trimmed = MotionPlaybackReviewService.SetTrimStart(10, full, 7);
        Assert.Equal(new MotionTrimRange(7, 9), trimmed);
        Assert.True(MotionPlaybackReviewService.HasTrim(10, trimmed));
        Assert.Equal(new MotionTrimRange(3, 3), MotionPlaybackReviewService.SetTrimEnd(10, trimmed, 3));
        Assert.Equal(new MotionTrimRange(7, 9), MotionPlaybackReviewService.SetTrimEnd(10, trimmed, 42));
        Assert.Equal(new MotionTrimRange(4, 9), MotionPlaybackReviewService.CoerceTrimRange(10, new MotionTrimRange(4, 30)));

        Assert.Equal(MotionTrimRange.Empty, MotionPlaybackReviewService.CreateFullTrimRange(0));
        Assert.Equal(MotionTrimRange.Empty, MotionPlaybackReviewService.SetTrimStart(0, null, 2));
    }

    [Fact]
    public void Step_stays_inside_trim_stops_or_wraps_at_the_edges()
    {
        var trim = new MotionTrimRange(2, 5);

        Assert.Equal(4, MotionPlaybackReviewService.StepFrameIndex(10, 3, 1, loop: false, trim));
        // Without looping the end index comes back unchanged, which is how playback detects the end.
        Assert.Equal(5, MotionPlaybackReviewService.StepFrameIndex(10, 5, 1, loop: false, trim));
        Assert.Equal(2, MotionPlaybackReviewService.StepFrameIndex(10, 5, 1, loop: true, trim));
        Assert.Equal(2, MotionPlaybackReviewService.StepFrameIndex(10, 2, -1, loop: false, trim));
        Assert.Equal(5, MotionPlaybackReviewService.StepFrameIndex(10, 2, -1, loop: true, trim));
        // A frame left outside a new trim is first pulled into it.
        Assert.Equal(3, MotionPlaybackReviewService.StepFrameIndex(10, 0, 1, loop: false, trim));

        Assert.Equal(2, MotionPlaybackReviewService.CoerceFrameIndex(10, 0, trim));
        Assert.Equal(5, MotionPlaybackReviewService.CoerceFrameIndex(10, 8, trim));
        Assert.Equal(0, MotionPlaybackReviewService.StepFrameIndex(0, 0, 1, loop: true, MotionTrimRange.Empty));
    }
}
