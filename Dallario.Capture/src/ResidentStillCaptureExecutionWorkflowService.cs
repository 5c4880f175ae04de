using System.Collections.Generic;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Whether a previous-region or repeat-last capture can run, and if so the request and the label
/// it runs under; otherwise the message to show.
/// </summary>
internal sealed record RepeatableStillCaptureResolution(
    bool IsAvailable,
    RepeatableStillCaptureRequest? Request,
    string? OperationLabel,
    string? FailureMessage);

/// <summary>
/// Runs one still capture from hiding the peers to releasing the capture gate, and resolves the
/// remembered previous-region and repeat-last requests.
/// </summary>
internal sealed class ResidentStillCaptureExecutionWorkflowService
{
    private readonly RepeatableStillCaptureRequestService _requests;
    private readonly Action<string, Exception>? _logError;

    public ResidentStillCaptureExecutionWorkflowService(
        RepeatableStillCaptureRequestService requests,
        ResidentRepeatableCaptureStateTrackerService tracker,
        Action<string, Exception>? logError = null)
    {
        _requests = requests ?? throw new ArgumentNullException(nameof(requests));
        ArgumentNullException.ThrowIfNull(tracker);
        _logError = logError;
    }

    /// <summary>
    /// The Editor is hidden for the capture, so it is always told how the capture ended: a success
    /// reaches it through the hand-off, a cancel or a failure through its own message, or it would
    /// stay hidden. Control is restored and the gate released on every path, the gate last.
    /// </summary>
    public async Task ExecuteAsync(
        string operationLabel,
        int delaySeconds,
        Func<Task<CaptureWorkflowResult>> captureAsync,
        Func<CaptureSnapshot, int, Task> onSuccessAsync,
        Func<IReadOnlyList<string>, Task> sendEditorArgsAsync,
        Func<Task> hideControlAsync,
        Func<Task> hideEditorAsync,
        Func<Task> restoreControlAsync,
        Action<string, string> showInfo,
        Action completeCapture)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationLabel);
        ArgumentNullException.ThrowIfNull(captureAsync);
        ArgumentNullException.ThrowIfNull(onSuccessAsync);
        ArgumentNullException.ThrowIfNull(sendEditorArgsAsync);
        ArgumentNullException.ThrowIfNull(hideControlAsync);
        ArgumentNullException.ThrowIfNull(hideEditorAsync);
        ArgumentNullException.ThrowIfNull(restoreControlAsync);
        ArgumentNullException.ThrowIfNull(showInfo);
        ArgumentNullException.ThrowIfNull(completeCapture);

        try
        {
            try
            {
                await hideControlAsync();
                await hideEditorAsync();
                var result = await captureAsync();
                if (result.Succeeded)
                {
                    await onSuccessAsync(result.Snapshot!, delaySeconds);
                }
                else if (result.WasCanceled)
                {
                    await sendEditorArgsAsync(["--capture-canceled"]);
                }
                else
                {
                    var error = result.Exception ?? new InvalidOperationException($"{operationLabel} failed.");
                    await ReportFailureAsync(operationLabel, error, sendEditorArgsAsync, showInfo);
                }
            }
            catch (Exception ex)
            {
                await ReportFailureAsync(operationLabel, ex, sendEditorArgsAsync, showInfo);
            }
            finally
            {
                await restoreControlAsync();
            }
        }
        finally
        {
            completeCapture();
        }
    }

    public RepeatableStillCaptureResolution ResolvePreviousRegion(RepeatableStillCaptureState state, int delaySeconds)
    {
        var request = _requests.CreatePreviousRegionRequest(state, delaySeconds);
        return request is null
            ? new RepeatableStillCaptureResolution(false, null, null, "No previous region is available yet.")
            : new RepeatableStillCaptureResolution(true, request, "Last-region capture", null);
    }

    public RepeatableStillCaptureResolution ResolveRepeatLast(RepeatableStillCaptureState state)
    {
        var request = _requests.CreateRepeatLastRequest(state);
        if (request is null)
        {
            return new RepeatableStillCaptureResolution(false, null, null, "No repeatable still capture is available yet.");
        }

        var label = request.Mode switch
        {
            CaptureMode.Region => "Repeat region capture",
            CaptureMode.Fullscreen => "Repeat fullscreen capture",
            CaptureMode.ActiveWindow => "Repeat active-window capture",
            _ => "Repeat-last still capture"
        };
        return new RepeatableStillCaptureResolution(true, request, label, null);
    }

    private async Task ReportFailureAsync(
        string operationLabel,
        Exception error,
        Func<IReadOnlyList<string>, Task> sendEditorArgsAsync,
        Action<string, string> showInfo)
    {
        _logError?.Invoke($"{operationLabel} failed.", error);
        await sendEditorArgsAsync(["--capture-failed", operationLabel, error.Message]);
        showInfo("Dallario Capture", $"{operationLabel} failed.");
    }
}
