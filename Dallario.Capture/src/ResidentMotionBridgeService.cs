/*
 * Decides when motion-capture progress should be forwarded, and formats capture start, progress
 * and stop information as locale-independent argument lists and state tokens.
 */
using System.Globalization;
using System.Windows;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed class ResidentMotionBridgeService
{
    private const long ProgressDispatchIntervalMs = 500;

    public ResidentMotionProgressDispatchDecision EvaluateProgressDispatch(
        LiveMotionCaptureProgress progress,
        long lastDispatchMs)
    {
        // Negative elapsed times clamp to 0. The first frame always dispatches. After that, with
        // lastDispatchMs at 1200, an elapsed time of 1650 ms gives a gap of 450 and no dispatch,
        // while 1700 ms gives 500 and a dispatch.
        var elapsedMs = (long)Math.Max(0, progress.Elapsed.TotalMilliseconds);
        var shouldDispatch = progress.FrameCount <= 1 ||
                             elapsedMs - lastDispatchMs >= ProgressDispatchIntervalMs;
        // The clamped elapsed value is returned alongside the decision, so it is the same number
        // the comparison used.
        return new ResidentMotionProgressDispatchDecision(shouldDispatch, elapsedMs);
    }

    public IReadOnlyList<string> CreateStartedArguments(Int32Rect region, MotionCaptureProfile profile)
    {
        // Invariant culture keeps the numbers' text the same under any locale.
        return
        [
            "--motion-recording-started",
            region.X.ToString(CultureInfo.InvariantCulture),
            region.Y.ToString(CultureInfo.InvariantCulture),
            region.Width.ToString(CultureInfo.InvariantCulture),
            region.Height.ToString(CultureInfo.InvariantCulture),
            profile.Label
        ];
    }

    public IReadOnlyList<string> CreateProgressArguments(int frameCount, long elapsedMilliseconds)
    {
        return
        [
            "--motion-recording-progress",
            frameCount.ToString(CultureInfo.InvariantCulture),
            elapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
        ];
    }

    /// <summary>
    /// Null and any completion value not listed map to "completed".
    /// </summary>
    public string FormatStopState(MotionCaptureCompletion? completion)
    {
        return completion switch
        {
            MotionCaptureCompletion.StorageBudgetReached => "limited",
            MotionCaptureCompletion.LowDiskSpace => "low-space",
            MotionCaptureCompletion.Interrupted => "interrupted",
            _ => "completed"
        };
    }
}

internal readonly record struct ResidentMotionProgressDispatchDecision(
    bool ShouldDispatch,
    long ElapsedMilliseconds);

internal sealed record ResidentMotionCaptureValidationResult(
    bool CanStart,
    MotionCaptureProfile Profile,
    string? FailureMessage);
