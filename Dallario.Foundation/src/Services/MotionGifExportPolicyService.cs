/*
 * Decides whether a motion selection may be exported as GIF. Evaluate first normalizes the trim
 * range. It then rejects a session whose recommended delay is under the cadence floor, and finally
 * checks the selection's estimated stored and decoded size against two byte limits.
 * ShouldPreferMp4 simply negates the result's availability.
 */
using System.Globalization;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Keeps GIF availability honest without pretending every large or high-cadence
/// motion session is structurally impossible. Over-limit cases must become
/// shorter or lower-cadence selections.
/// </summary>
public sealed class MotionGifExportPolicyService
{
    /// <summary>
    /// 128 MiB of stored data and 384 MiB of decoded frames. A 100 ms floor equals 10 fps, the
    /// figure quoted in the cadence message.
    /// </summary>
    internal const long MaxSessionBytes = 128L * 1024L * 1024L;
    internal const long MaxDecodedFrameBytes = 384L * 1024L * 1024L;
    internal const int MaxGifCadenceFrameDelayMs = 100;

    public bool ShouldPreferMp4(MotionCaptureSession session, MotionTrimRange? trimRange = null)
    {
        return !Evaluate(session, trimRange).IsAvailable;
    }

    public MotionGifExportDecision Evaluate(MotionCaptureSession session, MotionTrimRange? trimRange = null)
    {
        ArgumentNullException.ThrowIfNull(session);

        var exportFrameCount = NormalizeTrimRange(session, trimRange).FrameCount;
        // An empty selection has nothing to block.
        if (exportFrameCount <= 0)
        {
            return MotionGifExportDecision.Available;
        }

        // Cadence is checked before size, so a fast session gets the cadence message even for a
        // tiny selection. A 66 ms delay prints as "15.2 fps".
        if (session.RecommendedFrameDelayMs < MaxGifCadenceFrameDelayMs)
        {
            var frameRate = FormatCadence(session.RecommendedFrameDelayMs);
            return new MotionGifExportDecision(
                IsAvailable: false,
                Description: $"GIF stays limited to lower-cadence loops up to 10 fps nominal.",
                AvailabilityMessage: $"{session.ProfileLabel} review runs at {frameRate}, so MP4 stays the honest export path across viewers.",
                NextStep: "Export MP4, or switch to a lower-cadence loop if you specifically need GIF.");
        }

        // Stored bytes scale by the kept share of frames, rounded up. Decoded bytes count four per
        // pixel for each kept frame, cast to long before multiplying so the product cannot
        // overflow int. At 1920 x 1080 one frame is 8,294,400 bytes, so 48 frames pass the decoded
        // limit and 49 fail.
        var retainedFraction = (double)exportFrameCount / session.FrameCount;
        var estimatedRetainedBytes = (long)Math.Ceiling(session.SessionBytes * retainedFraction);
        var estimatedDecodedBytes = (long)session.Bounds.Width * session.Bounds.Height * 4L * exportFrameCount;

        if (estimatedRetainedBytes > MaxSessionBytes || estimatedDecodedBytes > MaxDecodedFrameBytes)
        {
            return new MotionGifExportDecision(
                IsAvailable: false,
                Description: "GIF stays intentionally limited to shorter or trimmed motion sessions.",
                AvailabilityMessage: "This selection is still too large for bounded GIF export.",
                NextStep: "Trim the range further for GIF, or export MP4.");
        }

        return MotionGifExportDecision.Available;
    }

    /// <summary>
    /// The end is clamped to no earlier than the start. On a 10-frame session, (-3, 40) becomes (0,
    /// 9) and (7, 2) becomes (7, 7). A null range selects every frame.
    /// </summary>
    private static MotionTrimRange NormalizeTrimRange(MotionCaptureSession session, MotionTrimRange? trimRange)
    {
        if (session.FrameCount == 0)
        {
            return MotionTrimRange.Empty;
        }

        if (trimRange is null)
        {
            return new MotionTrimRange(0, session.FrameCount - 1);
        }

        var startFrameIndex = Math.Clamp(trimRange.StartFrameIndex, 0, session.FrameCount - 1);
        var endFrameIndex = Math.Clamp(trimRange.EndFrameIndex, startFrameIndex, session.FrameCount - 1);
        return new MotionTrimRange(startFrameIndex, endFrameIndex);
    }

    private static string FormatCadence(int frameDelayMs)
    {
        var frameRate = 1000d / frameDelayMs;
        return string.Create(CultureInfo.InvariantCulture, $"{frameRate:0.#} fps");
    }
}
