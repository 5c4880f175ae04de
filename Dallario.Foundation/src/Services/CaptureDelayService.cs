/*
 * Supplies the fixed list of capture delay choices, each pairing a label with a second count from
 * zero to ten. It also turns a positive count of remaining seconds into a countdown status line
 * with singular or plural wording.
 */
using Dallario.Models;

namespace Dallario.Services;

public sealed class CaptureDelayService
{
    private static readonly IReadOnlyList<CaptureDelayOption> DelayOptions =
    [
        new("No delay", 0),
        new("3 seconds", 3),
        new("5 seconds", 5),
        new("10 seconds", 10)
    ];

    public IReadOnlyList<CaptureDelayOption> GetSupportedDelays()
    {
        return DelayOptions;
    }

    public string FormatCountdownStatus(int secondsRemaining)
    {
        if (secondsRemaining <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(secondsRemaining), "The delay countdown must be greater than zero.");
        }

        return secondsRemaining == 1
            ? "Capture starts in 1 second..."
            : $"Capture starts in {secondsRemaining} seconds...";
    }
}
