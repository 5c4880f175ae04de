using System.Globalization;

namespace Dallario;

/// <summary>
/// Builds the summary chip text shown while a motion recording runs, e.g.
/// "Balanced · 00:12 · 240 frames".
/// </summary>
internal sealed class MotionRecordingPresentationService
{
    public string CreateSummary(string profileLabel, TimeSpan elapsed, int frameCount)
    {
        // Hours are shown only once a recording passes one hour.
        var elapsedText = elapsed.TotalHours >= 1
            ? elapsed.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : elapsed.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
        var frameText = frameCount == 1
            ? "1 frame"
            : string.Create(CultureInfo.InvariantCulture, $"{frameCount} frames");

        // An empty label leaves only elapsed time and frame count.
        return string.IsNullOrWhiteSpace(profileLabel)
            ? $"{elapsedText} · {frameText}"
            : $"{profileLabel} · {elapsedText} · {frameText}";
    }
}
