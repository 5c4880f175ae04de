/*
 * Counts down a whole number of seconds, logging each remaining second, then shows the region
 * overlay and returns its selection unchanged. The delay function can be injected, so the
 * countdown can run without real waiting.
 */
using Dallario.Services;
using System;
using System.Threading.Tasks;

namespace Dallario;

internal sealed class ResidentMotionRegionSelectionService
{
    private readonly Func<int, string> _formatCountdownStatus;
    private readonly Action<string> _logInfo;
    private readonly Func<RegionSelectionResult> _showRegionOverlay;
    private readonly Func<TimeSpan, Task> _delayAsync;

    public ResidentMotionRegionSelectionService(
        Func<int, string> formatCountdownStatus,
        Action<string> logInfo,
        Func<RegionSelectionResult> showRegionOverlay,
        Func<TimeSpan, Task>? delayAsync = null)
    {
        _formatCountdownStatus = formatCountdownStatus ?? throw new ArgumentNullException(nameof(formatCountdownStatus));
        _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
        _showRegionOverlay = showRegionOverlay ?? throw new ArgumentNullException(nameof(showRegionOverlay));
        _delayAsync = delayAsync ?? Task.Delay;
    }

    public async Task<RegionSelectionResult> AcquireAsync(int delaySeconds, string operationLabel = "Motion capture")
    {
        // A negative delay throws, and zero skips the countdown. For example, 3 logs the status
        // for 3, 2 and 1 with a one-second wait after each, so the overlay opens after about three
        // seconds.
        ArgumentOutOfRangeException.ThrowIfNegative(delaySeconds);
        ArgumentException.ThrowIfNullOrWhiteSpace(operationLabel);

        for (var remaining = delaySeconds; remaining > 0; remaining--)
        {
            _logInfo($"{operationLabel}: {_formatCountdownStatus(remaining)}");
            await _delayAsync(TimeSpan.FromSeconds(1));
        }

        _logInfo($"{operationLabel}: opening region selection overlay.");
        // The overlay is shown synchronously after the last wait, on whatever context the awaits
        // resumed on.
        return _showRegionOverlay();
    }
}
