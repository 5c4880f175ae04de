using System.Globalization;
using Dallario.Models;

namespace Dallario;

/// <summary>
/// Short, culture-invariant texts for motion review summaries; both results are written to sit
/// inside a sentence.
/// </summary>
internal static class MotionReviewTextFormatter
{
    /// <summary>
    /// Under a minute reads as seconds with one decimal ("12.4 s"); from a minute on as minutes
    /// and whole seconds ("1:05"). Negative durations count as zero.
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        if (duration < TimeSpan.FromMinutes(1))
        {
            return string.Create(CultureInfo.InvariantCulture, $"{duration.TotalSeconds:0.0} s");
        }

        var totalSeconds = (long)Math.Round(duration.TotalSeconds, MidpointRounding.AwayFromZero);
        return string.Create(CultureInfo.InvariantCulture, $"{totalSeconds / 60}:{totalSeconds % 60:00}");
    }

    public static string FormatOutcome(MotionCaptureCompletion completion)
    {
        return completion switch
        {
            MotionCaptureCompletion.StoppedByUser => "stopped by user",
            MotionCaptureCompletion.StorageBudgetReached => "stopped at the storage budget",
            MotionCaptureCompletion.LowDiskSpace => "stopped on low disk space",
            MotionCaptureCompletion.Interrupted => "interrupted",
            _ => "completed"
        };
    }
}
