using System.Collections.Generic;
using System.Windows;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Entry steps of the fullscreen and scrolling captures: picking the display, counting down the
/// delay and taking the capture, each outcome wrapped as a <see cref="CaptureWorkflowResult"/>.
/// </summary>
internal sealed class ResidentStillCaptureEntryWorkflowService
{
    private readonly Func<nint, Task<CaptureSnapshot>> _captureScrollingActiveWindowAsync;
    private readonly Func<IReadOnlyList<CaptureDisplayOption>> _getDisplays;
    private readonly Func<IReadOnlyList<CaptureDisplayOption>, CaptureDisplayOption?> _selectDisplay;
    private readonly Func<Int32Rect, CaptureSnapshot> _captureDisplaySnapshot;
    private readonly Func<int, string> _formatCountdownStatus;
    private readonly Func<TimeSpan, Task> _delayAsync;
    private readonly Action<string> _logInfo;
    private readonly Action<string, Exception> _logError;

    public ResidentStillCaptureEntryWorkflowService(
        Func<nint, Task<CaptureSnapshot>> captureScrollingActiveWindowAsync,
        Func<IReadOnlyList<CaptureDisplayOption>> getDisplays,
        Func<IReadOnlyList<CaptureDisplayOption>, CaptureDisplayOption?> selectDisplay,
        Func<Int32Rect, CaptureSnapshot> captureDisplaySnapshot,
        Func<int, string> formatCountdownStatus,
        Func<TimeSpan, Task>? delayAsync,
        Action<string> logInfo,
        Action<string, Exception> logError)
    {
        _captureScrollingActiveWindowAsync = captureScrollingActiveWindowAsync ?? throw new ArgumentNullException(nameof(captureScrollingActiveWindowAsync));
        _getDisplays = getDisplays ?? throw new ArgumentNullException(nameof(getDisplays));
        _selectDisplay = selectDisplay ?? throw new ArgumentNullException(nameof(selectDisplay));
        _captureDisplaySnapshot = captureDisplaySnapshot ?? throw new ArgumentNullException(nameof(captureDisplaySnapshot));
        _formatCountdownStatus = formatCountdownStatus ?? throw new ArgumentNullException(nameof(formatCountdownStatus));
        // The only optional dependency. Without it the countdown waits in real time.
        _delayAsync = delayAsync ?? Task.Delay;
        _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
        _logError = logError ?? throw new ArgumentNullException(nameof(logError));
    }

    /// <summary>
    /// A single display is taken without asking. Null means the user dismissed the picker.
    /// </summary>
    public CaptureDisplayOption? SelectFullscreenDisplay()
    {
        var displays = _getDisplays();
        // Exactly one display skips the picker. An empty list still goes to the picker.
        return displays.Count == 1 ? displays[0] : _selectDisplay(displays);
    }

    public async Task<CaptureWorkflowResult> ExecuteFullscreenCaptureAsync(int delaySeconds)
    {
        var display = SelectFullscreenDisplay();
        if (display is null)
        {
            _logInfo("Fullscreen capture: display selection dismissed.");
            // Dismissing the picker is reported as a cancel, not as a failure.
            return CaptureWorkflowResult.Canceled();
        }

        return await ExecuteSelectedFullscreenCaptureAsync(display, delaySeconds);
    }

    public Task<CaptureWorkflowResult> ExecuteSelectedFullscreenCaptureAsync(CaptureDisplayOption display, int delaySeconds)
    {
        // The method is not async, so a null display throws to the caller instead of becoming a
        // Failure result.
        ArgumentNullException.ThrowIfNull(display);
        // The display is captured only when the lambda runs, after the countdown.
        return RunAsync("Fullscreen capture", delaySeconds, () => Task.FromResult(_captureDisplaySnapshot(display.Bounds)));
    }

    public Task<CaptureWorkflowResult> ExecuteScrollingCaptureAsync(nint excludedWindowHandle, int delaySeconds)
    {
        return RunAsync("Scrolling capture", delaySeconds, () => _captureScrollingActiveWindowAsync(excludedWindowHandle));
    }

    /// <summary>
    /// The countdown runs before the capture, one second per step: a delay of 3 logs 3, 2, 1.
    /// </summary>
    private async Task<CaptureWorkflowResult> RunAsync(string operationLabel, int delaySeconds, Func<Task<CaptureSnapshot>> captureAsync)
    {
        try
        {
            // A delay of zero or less skips the countdown and captures at once.
            for (var remaining = delaySeconds; remaining > 0; remaining--)
            {
                _logInfo($"{operationLabel}: {_formatCountdownStatus(remaining)}");
                await _delayAsync(TimeSpan.FromSeconds(1));
            }

            var snapshot = await captureAsync();
            return CaptureWorkflowResult.Success(snapshot);
        }
        catch (Exception ex)
        {
            _logError($"{operationLabel} failed.", ex);
            return CaptureWorkflowResult.Failure(ex);
        }
    }
}
