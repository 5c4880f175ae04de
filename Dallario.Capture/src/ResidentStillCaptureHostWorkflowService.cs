/*
 * Runs every still-capture entry point of the resident app: a capture by mode, a fullscreen
 * capture on a chosen display, and replays of a saved region or of the last still capture. Each
 * entry first claims the capture gate; if the gate refuses, the call returns with no capture. A
 * claimed path either calls the gate's Complete itself or passes Complete to the execution
 * workflow, along with a label, a delay, a capture callback, a success callback and the host's
 * window and messaging actions. On success the snapshot is first recorded for repeat commands and
 * then dispatched. Test hooks are resolved on each call and can replace the workflow runner, the
 * capture for one mode, or the dispatch.
 */
using System.Windows;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed class ResidentStillCaptureHostWorkflowService(
    IResidentStillCaptureWorkflowHost host,
    ResidentCaptureGateService captureGate,
    ResidentStillCaptureExecutionWorkflowService stillCaptureExecutionWorkflowService,
    Func<RepeatableStillCaptureStateService> resolveRepeatableStillCaptureStateService,
    ResidentStillCaptureRequestFactoryService stillCaptureRequestFactoryService,
    CaptureWorkflowService captureWorkflowService,
    ResidentStillCaptureEntryWorkflowService stillCaptureEntryWorkflowService,
    Func<ResidentCaptureHandoffDispatchService> resolveCaptureHandoffDispatchService,
    Func<ResidentCaptureWindowTestHooks?>? resolveTestHooks = null,
    Action<string>? logInfo = null)
{
    private readonly IResidentStillCaptureWorkflowHost _host = host ?? throw new ArgumentNullException(nameof(host));
    private readonly ResidentCaptureGateService _captureGate = captureGate ?? throw new ArgumentNullException(nameof(captureGate));
    private readonly ResidentStillCaptureExecutionWorkflowService _stillCaptureExecutionWorkflowService = stillCaptureExecutionWorkflowService ?? throw new ArgumentNullException(nameof(stillCaptureExecutionWorkflowService));
    /// <summary>
    /// Kept as a factory and called on each repeat request, so Load reads the state saved by the
    /// most recent capture.
    /// </summary>
    private readonly Func<RepeatableStillCaptureStateService> _resolveRepeatableStillCaptureStateService = resolveRepeatableStillCaptureStateService ?? throw new ArgumentNullException(nameof(resolveRepeatableStillCaptureStateService));
    private readonly ResidentStillCaptureRequestFactoryService _stillCaptureRequestFactoryService = stillCaptureRequestFactoryService ?? throw new ArgumentNullException(nameof(stillCaptureRequestFactoryService));
    private readonly CaptureWorkflowService _captureWorkflowService = captureWorkflowService ?? throw new ArgumentNullException(nameof(captureWorkflowService));
    private readonly ResidentStillCaptureEntryWorkflowService _stillCaptureEntryWorkflowService = stillCaptureEntryWorkflowService ?? throw new ArgumentNullException(nameof(stillCaptureEntryWorkflowService));
    /// <summary>
    /// Also resolved per call, when HandleCaptureSuccessAsync runs, so the dispatch service is only
    /// looked up once a snapshot is ready.
    /// </summary>
    private readonly Func<ResidentCaptureHandoffDispatchService> _resolveCaptureHandoffDispatchService = resolveCaptureHandoffDispatchService ?? throw new ArgumentNullException(nameof(resolveCaptureHandoffDispatchService));
    /// <summary>
    /// A missing resolver becomes one that returns null, so every `?.` hook lookup below falls
    /// through to the real services.
    /// </summary>
    private readonly Func<ResidentCaptureWindowTestHooks?> _resolveTestHooks = resolveTestHooks ?? (() => null);
    private readonly Action<string>? _logInfo = logInfo;

    /// <summary>
    /// Starts a capture in the given mode. If TryBeginStillCapture returns false, the request is
    /// dropped without a message. For other modes the label comes from GetOperationLabel, e.g.
    /// Region gives "Region capture".
    /// </summary>
    public async Task ExecuteCaptureAsync(CaptureMode mode, int delaySeconds, PixelSize? fixedRegionSize = null)
    {
        if (!_captureGate.TryBeginStillCapture(mode))
        {
            return;
        }

        // Fullscreen branches off because a display must be chosen before the workflow starts.
        // This route never reaches the Fullscreen arm of ExecuteStillCaptureModeAsync.
        if (mode == CaptureMode.Fullscreen)
        {
            await ExecuteInteractiveFullscreenCaptureAsync(delaySeconds);
            return;
        }

        // A hook that replaces the whole workflow runner takes priority. The arguments are passed
        // in a fixed order: label, delay, capture callback, success callback, editor messaging,
        // hide control, hide editor, restore control, info display, and gate release.
        var executeStillCaptureWorkflow = _resolveTestHooks()?.ExecuteStillCaptureWorkflowAsync
                                          ?? _stillCaptureExecutionWorkflowService.ExecuteAsync;
        await executeStillCaptureWorkflow(
            _stillCaptureRequestFactoryService.GetOperationLabel(mode),
            delaySeconds,
            () => ExecuteStillCaptureModeAsync(mode, delaySeconds, fixedRegionSize),
            async (snapshot, completedDelaySeconds) =>
            {
                // The capture is recorded before dispatch, so the repeat-last state already
                // reflects this snapshot if the handoff then throws.
                _stillCaptureRequestFactoryService.RememberCompletedStillCapture(snapshot, completedDelaySeconds);
                await HandleCaptureSuccessAsync(snapshot);
            },
            _host.SendEditorArgsAsync,
            _host.HideControlIfRunningAsync,
            _host.HideEditorIfRunningAsync,
            _host.RestoreControlIfRunningAsync,
            _host.ShowInfo,
            _captureGate.Complete);
    }

    /// <summary>
    /// Runs after the gate is already claimed by ExecuteCaptureAsync, so every exit from this
    /// method must release it or pass the release on.
    /// </summary>
    private async Task ExecuteInteractiveFullscreenCaptureAsync(int delaySeconds)
    {
        CaptureDisplayOption? selectedDisplay;
        try
        {
            selectedDisplay = _stillCaptureEntryWorkflowService.SelectFullscreenDisplay();
        }
        catch (Exception exception)
        {
            // A selection error is reported to the editor as "--capture-failed" arguments with the
            // exception text, and shown to the user. The gate is then released; without that,
            // later captures would be refused.
            await _host.SendEditorArgsAsync(new[] { "--capture-failed", "Fullscreen capture", exception.Message });
            _host.ShowInfo("Dallario Capture", "Fullscreen capture failed.");
            _captureGate.Complete();
            return;
        }

        // A null selection ends the request quietly, only releasing the gate.
        if (selectedDisplay is null)
        {
            _captureGate.Complete();
            return;
        }

        var executeStillCaptureWorkflow = _resolveTestHooks()?.ExecuteStillCaptureWorkflowAsync
                                          ?? _stillCaptureExecutionWorkflowService.ExecuteAsync;
        // The label is fixed here, and the capture callback closes over the display chosen above
        // rather than asking again.
        await executeStillCaptureWorkflow(
            "Fullscreen capture",
            delaySeconds,
            () => ExecuteSelectedFullscreenCaptureAsync(selectedDisplay, delaySeconds),
            async (snapshot, completedDelaySeconds) =>
            {
                _stillCaptureRequestFactoryService.RememberCompletedStillCapture(snapshot, completedDelaySeconds);
                await HandleCaptureSuccessAsync(snapshot);
            },
            _host.SendEditorArgsAsync,
            _host.HideControlIfRunningAsync,
            _host.HideEditorIfRunningAsync,
            _host.RestoreControlIfRunningAsync,
            _host.ShowInfo,
            _captureGate.Complete);
    }

    /// <summary>
    /// Builds a request for the saved region at the given delay. The gate is not claimed until
    /// ExecuteRepeatableStillCaptureAsync, so the failure branch here has nothing to release.
    /// </summary>
    public async Task ExecutePreviousRegionCaptureAsync(int delaySeconds)
    {
        var resolution = _stillCaptureExecutionWorkflowService.ResolvePreviousRegion(
            _resolveRepeatableStillCaptureStateService().Load(),
            delaySeconds);
        // The request counts as unusable if it is unavailable, has no request object, or has a
        // blank label. The resolver's own message is shown if present; otherwise a default message
        // is shown.
        if (!resolution.IsAvailable || resolution.Request is null || string.IsNullOrWhiteSpace(resolution.OperationLabel))
        {
            var message = resolution.FailureMessage ?? "No previous region is available yet.";
            _logInfo?.Invoke(message);
            _host.ShowInfo("Dallario Capture", message);
            return;
        }

        await ExecuteRepeatableStillCaptureAsync(resolution.Request, resolution.OperationLabel);
    }

    /// <summary>
    /// Unlike the previous-region path, no delay is passed in; the delay comes from the resolved
    /// request.
    /// </summary>
    public async Task ExecuteRepeatLastStillCaptureAsync()
    {
        var resolution = _stillCaptureExecutionWorkflowService.ResolveRepeatLast(
            _resolveRepeatableStillCaptureStateService().Load());
        if (!resolution.IsAvailable || resolution.Request is null || string.IsNullOrWhiteSpace(resolution.OperationLabel))
        {
            var message = resolution.FailureMessage ?? "No repeatable still capture is available yet.";
            _logInfo?.Invoke(message);
            _host.ShowInfo("Dallario Capture", message);
            return;
        }

        await ExecuteRepeatableStillCaptureAsync(resolution.Request, resolution.OperationLabel);
    }

    /// <summary>
    /// Executes a repeatable still-capture request through the
    /// <see cref="ResidentCaptureGateService"/> state machine.
    /// </summary>
    public async Task ExecuteRepeatableStillCaptureAsync(
        RepeatableStillCaptureRequest request,
        string operationLabel)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(operationLabel);

        // The gate is claimed using the mode stored in the request, not a mode chosen by the
        // caller.
        if (!_captureGate.TryBeginStillCapture(request.Mode))
        {
            return;
        }

        var executeStillCaptureWorkflow = _resolveTestHooks()?.ExecuteStillCaptureWorkflowAsync
                                          ?? _stillCaptureExecutionWorkflowService.ExecuteAsync;
        // The countdown uses the request's saved DelaySeconds, so a replay waits as long as the
        // request specifies.
        await executeStillCaptureWorkflow(
            operationLabel,
            request.DelaySeconds,
            () => ExecuteRepeatableStillCaptureModeAsync(request, operationLabel),
            async (snapshot, completedDelaySeconds) =>
            {
                _stillCaptureRequestFactoryService.RememberCompletedStillCapture(snapshot, completedDelaySeconds);
                await HandleCaptureSuccessAsync(snapshot);
            },
            _host.SendEditorArgsAsync,
            _host.HideControlIfRunningAsync,
            _host.HideEditorIfRunningAsync,
            _host.RestoreControlIfRunningAsync,
            _host.ShowInfo,
            _captureGate.Complete);
    }

    /// <summary>
    /// A dispatch hook replaces the real handoff entirely; otherwise the dispatch service is
    /// resolved at this moment.
    /// </summary>
    public Task HandleCaptureSuccessAsync(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var testHooks = _resolveTestHooks();
        if (testHooks?.DispatchStillCaptureAsync is not null)
        {
            return testHooks.DispatchStillCaptureAsync(snapshot);
        }

        return _resolveCaptureHandoffDispatchService().DispatchStillCaptureAsync(snapshot);
    }

    /// <summary>
    /// Hooks apply at two levels. A hook for the whole method wins first, then a hook for the
    /// single mode, then the real service.
    /// </summary>
    public Task<CaptureWorkflowResult> ExecuteStillCaptureModeAsync(CaptureMode mode, int delaySeconds, PixelSize? fixedRegionSize = null)
    {
        var testHooks = _resolveTestHooks();
        if (testHooks?.ExecuteStillCaptureModeAsync is not null)
        {
            return testHooks.ExecuteStillCaptureModeAsync(mode, delaySeconds, fixedRegionSize);
        }

        // Region opens a selection through the region request. Fullscreen captures without
        // choosing a display. ActiveWindow uses the hidden workflow. Scrolling passes the host's
        // excluded window handle. Any other mode, including Motion, falls to the last arm.
        return mode switch
        {
            CaptureMode.Region
                => testHooks?.RunRegionStillCaptureAsync?.Invoke(delaySeconds)
                   ?? _captureWorkflowService.RunRegionCaptureAsync(
                       _stillCaptureRequestFactoryService.CreateRegionCaptureWorkflowRequest(delaySeconds, fixedRegionSize)),
            CaptureMode.Fullscreen
                => testHooks?.RunFullscreenStillCaptureAsync?.Invoke(delaySeconds)
                   ?? _stillCaptureEntryWorkflowService.ExecuteFullscreenCaptureAsync(delaySeconds),
            CaptureMode.ActiveWindow
                => testHooks?.RunActiveWindowStillCaptureAsync?.Invoke(delaySeconds)
                   ?? _captureWorkflowService.RunHiddenCaptureAsync(
                       _stillCaptureRequestFactoryService.CreateActiveWindowCaptureWorkflowRequest(delaySeconds)),
            CaptureMode.Scrolling
                => testHooks?.RunScrollingStillCaptureAsync?.Invoke(_host.GetExcludedWindowHandle(), delaySeconds)
                   ?? _stillCaptureEntryWorkflowService.ExecuteScrollingCaptureAsync(_host.GetExcludedWindowHandle(), delaySeconds),
            _ => Task.FromResult(CaptureWorkflowResult.Failure(
                new InvalidOperationException("Unsupported capture mode.")))
        };
    }

    private Task<CaptureWorkflowResult> ExecuteSelectedFullscreenCaptureAsync(CaptureDisplayOption selectedDisplay, int delaySeconds)
    {
        ArgumentNullException.ThrowIfNull(selectedDisplay);

        var testHooks = _resolveTestHooks();
        // The fullscreen hook receives only the delay; the selected display is not passed to it.
        if (testHooks?.RunFullscreenStillCaptureAsync is not null)
        {
            return testHooks.RunFullscreenStillCaptureAsync(delaySeconds);
        }

        return _stillCaptureEntryWorkflowService.ExecuteSelectedFullscreenCaptureAsync(selectedDisplay, delaySeconds);
    }

    /// <summary>
    /// Replays a stored request without any interactive selection. All three supported modes go
    /// through the hidden workflow.
    /// </summary>
    public Task<CaptureWorkflowResult> ExecuteRepeatableStillCaptureModeAsync(
        RepeatableStillCaptureRequest request,
        string operationLabel)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(operationLabel);

        var testHooks = _resolveTestHooks();
        if (testHooks?.ExecuteRepeatableStillCaptureModeAsync is not null)
        {
            return testHooks.ExecuteRepeatableStillCaptureModeAsync(request, operationLabel);
        }

        return request.Mode switch
        {
            CaptureMode.Region => testHooks?.RunRepeatableRegionStillCaptureAsync?.Invoke(request, operationLabel)
                                  ?? _captureWorkflowService.RunHiddenCaptureAsync(
                                      _stillCaptureRequestFactoryService.CreateFixedRegionCaptureWorkflowRequest(
                                          operationLabel,
                                          request.DelaySeconds,
                                          request.FixedBounds!.Value)),
            CaptureMode.Fullscreen => testHooks?.RunRepeatableFullscreenStillCaptureAsync?.Invoke(request, operationLabel)
                                      ?? _captureWorkflowService.RunHiddenCaptureAsync(
                                          _stillCaptureRequestFactoryService.CreateFixedDisplayCaptureWorkflowRequest(
                                              operationLabel,
                                              request.DelaySeconds,
                                              request.FixedBounds!.Value)),
            CaptureMode.ActiveWindow
                => testHooks?.RunRepeatableActiveWindowStillCaptureAsync?.Invoke(request, operationLabel)
                   ?? _captureWorkflowService.RunHiddenCaptureAsync(
                       _stillCaptureRequestFactoryService.CreateActiveWindowCaptureWorkflowRequest(
                           request.DelaySeconds,
                           operationLabel)),
            _ => Task.FromResult(CaptureWorkflowResult.Failure(
                new InvalidOperationException("Unsupported repeatable still capture mode.")))
        };
    }
}
