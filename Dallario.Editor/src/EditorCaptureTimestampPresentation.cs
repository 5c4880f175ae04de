/*
 * Formats capture times in local time, adding the date only when the history spans more than one
 * local calendar day.
 */
using System.Globalization;

namespace Dallario;

internal static class EditorCaptureTimestampPresentation
{
    public static bool ShouldIncludeDate(IReadOnlyList<Dallario.Models.CaptureSnapshot> captureHistory)
    {
        ArgumentNullException.ThrowIfNull(captureHistory);
        // Zero or one capture can't span days.
        if (captureHistory.Count <= 1)
        {
            return false;
        }

        var firstDate = captureHistory[0].CapturedAt.ToLocalTime().Date;
        for (var index = 1; index < captureHistory.Count; index++)
        {
            if (captureHistory[index].CapturedAt.ToLocalTime().Date != firstDate)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Invariant culture keeps the patterns the same under any user locale.
    /// </summary>
    public static string Format(DateTimeOffset capturedAt, bool includeDate)
    {
        var localValue = capturedAt.ToLocalTime();
        return includeDate
            ? localValue.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : localValue.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }
}
