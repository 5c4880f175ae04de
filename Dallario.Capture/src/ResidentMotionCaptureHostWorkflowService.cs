/*
 * Drives one motion capture from start to stop for the resident host: it takes the capture gate,
 * hides the peer windows, gets a region, validates it, and then starts recording as a background
 * task. StartAsync resets the state itself on every exit before recording begins. Once
 * RunCaptureAsync is launched, the reset comes from the execution workflow's final callback
 * instead. When test hooks are resolved, they can replace each of these, independently: region
 * acquisition, validation, the execution workflow, the capture itself and the success dispatch.
 * The cancellation source, the running task and the last progress time are shared by the start,
 * stop, cancel, progress, reset and exit-wait methods.
 */
using Dallario.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dallario;

internal sealed class ResidentMotionCaptureHostWorkflowService
{
    private readonly IResidentMotionCaptureWorkflowHost _host;
    private readonly ResidentCaptureGateService _captureGate;
    private readonly ResidentMotionCaptureExecutionWorkflowService _motionCaptureExecutionWorkflowService;
    private readonly Func<ResidentMotionRegionSelectionService> _resolveMotionRegionSelectionService;
    private readonly ResidentMotionBridgeService _motionBridgeService;
    private readonly LiveMotionCaptureService _liveMotionCaptureService;
    /// <summary>
    /// Called on each use rather than once, so every step picks up whatever hooks are current;
    /// defaults to a function that returns null.
    /// </summary>
    private readonly Func<ResidentCaptureWindowTestHooks?> _resolveTestHooks;
    private readonly Action<string>? _logInfo;
    private readonly Action<string, Exception>? _logError;

    /// <summary>
    /// Created just before recording starts; ResetStateAsync disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _motionCaptureCts;
    /// <summary>
    /// The background recording task, which StartAsync does not await. StopAsync and
    /// WaitForActiveStopAsync await it later.
    /// </summary>
    private Task? _motionCaptureTask;
    /// <summary>
    /// Elapsed milliseconds at the last progress update sent to the host. It is zeroed at start and
    /// on reset so that throttling starts over for each recording.
    /// </summary>
    private long _lastMotionProgressDispatchMs;

    public ResidentMotionCaptureHostWorkflowService(
        IResidentMotionCaptureWorkflowHost host,
        ResidentCaptureGateService captureGate,
        ResidentMotionCaptureExecutionWorkflowService motionCaptureExecutionWorkflowService,
        Func<ResidentMotionRegionSelectionService> resolveMotionRegionSelectionService,
        ResidentMotionBridgeService motionBridgeService,
        LiveMotionCaptureService liveMotionCaptureService,
        Func<ResidentCaptureWindowTestHooks?>? resolveTestHooks = null,
        Action<string>? logInfo = null,
        Action<string, Exception>? logError = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _captureGate = captureGate ?? throw new ArgumentNullException(nameof(captureGate));
        _motionCaptureExecutionWorkflowService = motionCaptureExecutionWorkflowService ?? throw new ArgumentNullException(nameof(motionCaptureExecutionWorkflowService));
        _resolveMotionRegionSelectionService = resolveMotionRegionSelectionService ?? throw new ArgumentNullException(nameof(resolveMotionRegionSelectionService));
        _motionBridgeService = motionBridgeService ?? throw new ArgumentNullException(nameof(motionBridgeService));
        _liveMotionCaptureService = liveMotionCaptureService ?? throw new ArgumentNullException(nameof(liveMotionCaptureService));
        _resolveTestHooks = resolveTestHooks ?? (() => null);
        _logInfo = logInfo;
        _logError = logError;
    }

    public async Task StartAsync(int delaySeconds, string? profileKey)
    {
        // A refused start returns before the try block, so the finally reset cannot complete a
        // gate that another capture still holds.
        if (!_captureGate.TryBeginMotionCapture())
        {
            return;
        }

        // Records whether cleanup has been handed to the background task; until it does, the
        // finally block below must reset.
        var motionStarted = false;

        try
        {
            // The control window is hidden before the editor, and region selection waits until
            // both hide calls finish.
            await _host.HideControlIfRunningAsync();
            await _host.HideEditorIfRunningAsync();

            var selection = await AcquireRegionAsync(delaySeconds);

            // A canceled selection tells the editor only; the finally block then resets and
            // restores the control window.
            if (!selection.Confirmed)
            {
                await _host.SendEditorArgsAsync(["--capture-canceled"]);
                return;
            }

            // The hook validator is used only when both the hook and its delegate exist and its
            // result is non-null; otherwise the built-in validation runs.
            var validation = _resolveTestHooks()?.ValidateMotionCaptureStart?.Invoke(selection.Region, profileKey)
                             ?? _motionCaptureExecutionWorkflowService.ValidateStart(selection.Region, profileKey);
            if (!validation.CanStart)
            {
                // The null-forgiving operator relies on a failed validation carrying a message. A
                // null or blank message makes the handler throw, and the catch block below then
                // reports that as a failure.
                await _motionCaptureExecutionWorkflowService.HandleOversizedRegionFailureAsync(
                    validation.FailureMessage!,
                    _host.SendEditorArgsAsync,
                    DispatchMotionStoppedAsync,
                    ShowMotionFailureNotification);
                return;
            }

            var profile = validation.Profile;
            // Created before the start dispatch, so if that dispatch throws, the finally reset
            // disposes the source.
            _motionCaptureCts = new CancellationTokenSource();
            await _host.DispatchMotionStartedAsync(selection.Region, profile);
            _host.ShowInfo("Dallario Capture", "Motion capture is recording. Use Dallario.Control to stop.");
            _logInfo?.Invoke($"Motion capture started for {selection.Region.Width}x{selection.Region.Height} at {selection.Region.X},{selection.Region.Y} using profile '{profile.Key}'.");
            // Set before the task is launched. From here on, ExecuteCaptureAsync's finally calls
            // ResetStateAsync, and this method's finally must not reset a second time.
            motionStarted = true;
            _lastMotionProgressDispatchMs = 0;
            // Not awaited, so StartAsync returns while recording continues.
            _motionCaptureTask = RunCaptureAsync(selection.Region, profile, _motionCaptureCts.Token);
        }
        catch (Exception ex)
        {
            _logError?.Invoke("Motion capture failed before recording started.", ex);
            await _host.SendEditorArgsAsync(["--capture-failed", "Motion capture", ex.Message]);
            // The stopped notification gets a prefixed message, while the editor and the user
            // notification get the raw exception text.
            await DispatchMotionStoppedAsync("failed", $"Motion capture failed: {ex.Message}");
            ShowMotionFailureNotification(ex.Message, false);
        }
        finally
        {
            // Resetting only when no recording was launched keeps the gate from being completed
            // twice.
            if (!motionStarted)
            {
                await ResetStateAsync();
            }
        }
    }

    /// <summary>
    /// Does nothing when no recording is running. Otherwise it signals cancellation and waits for
    /// the task, which performs its own reset. Exceptions are logged, not rethrown.
    /// </summary>
    public async Task StopAsync()
    {
        if (_motionCaptureCts is null || _motionCaptureTask is null)
        {
            return;
        }

        _logInfo?.Invoke("Stop requested for motion capture.");
        _motionCaptureCts.Cancel();
        try
        {
            await _motionCaptureTask;
        }
        catch (Exception ex)
        {
            _logError?.Invoke("Stopping motion capture failed.", ex);
        }
    }

    /// <summary>
    /// A hook replaces the region picker entirely; otherwise the selection service is resolved
    /// fresh on each call.
    /// </summary>
    public async Task<Dallario.Services.RegionSelectionResult> AcquireRegionAsync(int delaySeconds)
    {
        var hooks = _resolveTestHooks();
        if (hooks?.AcquireMotionRegionAsync is not null)
        {
            return await hooks.AcquireMotionRegionAsync(delaySeconds);
        }

        return await _resolveMotionRegionSelectionService().AcquireAsync(delaySeconds);
    }

    /// <summary>
    /// The execution workflow and the capture call are swapped for hooks separately, so a test can
    /// replace one and keep the other.
    /// </summary>
    public async Task RunCaptureAsync(System.Windows.Int32Rect region, Dallario.Models.MotionCaptureProfile profile, CancellationToken cancellationToken)
    {
        var testHooks = _resolveTestHooks();
        await (testHooks?.ExecuteMotionCaptureWorkflowAsync ?? _motionCaptureExecutionWorkflowService.ExecuteCaptureAsync)(
            () =>
            {
                // Progress<T> captures the current synchronization context when it is constructed,
                // so OnProgress runs on that context, such as the UI thread, rather than on the
                // capture's thread.
                var progress = new Progress<Dallario.Services.LiveMotionCaptureProgress>(OnProgress);
                return testHooks?.CaptureLiveMotionRegionAsync is not null
                    ? testHooks.CaptureLiveMotionRegionAsync(region, profile, cancellationToken, progress)
                    : _liveMotionCaptureService.CaptureRegionAsync(region, cancellationToken, profile, progress);
            },
            HandleCaptureSuccessAsync,
            _host.DispatchEditorCaptureArgsAsync,
            DispatchMotionStoppedAsync,
            _host.ShowInfo,
            ShowMotionFailureNotification,
            restoreControl => ResetStateAsync(restoreControl));
    }

    /// <summary>
    /// Hooks are resolved again here, at the moment of success, rather than reused from when the
    /// capture started.
    /// </summary>
    public Task HandleCaptureSuccessAsync(Dallario.Services.LiveMotionCaptureResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var testHooks = _resolveTestHooks();
        return testHooks?.DispatchMotionCaptureAsync is not null
            ? testHooks.DispatchMotionCaptureAsync(result)
            : _host.DispatchMotionCaptureAsync(result);
    }

    public Task DispatchMotionStoppedAsync(string? state, string? message)
        => _host.DispatchMotionStoppedAsync(state, message);

    public void ShowMotionFailureNotification(string message, bool isOversizedRegion)
        => _host.ShowMotionFailureNotification(message, isOversizedRegion);

    /// <summary>
    /// The bridge service decides whether enough time has passed since the last update. Only
    /// updates it accepts move the stored time forward. The host dispatch task is discarded, so
    /// progress reporting never waits on the host and never sees its failures.
    /// </summary>
    public void OnProgress(Dallario.Services.LiveMotionCaptureProgress progress)
    {
        var decision = _motionBridgeService.EvaluateProgressDispatch(progress, _lastMotionProgressDispatchMs);
        if (!decision.ShouldDispatch)
        {
            return;
        }

        _lastMotionProgressDispatchMs = decision.ElapsedMilliseconds;
        _ = _host.DispatchMotionProgressAsync(progress.FrameCount, decision.ElapsedMilliseconds);
    }

    /// <summary>
    /// Signals cancellation without waiting or resetting. Any exception from Cancel, such as on a
    /// source that reset has already disposed, is ignored.
    /// </summary>
    public void CancelActive()
    {
        if (_motionCaptureCts is null)
        {
            return;
        }

        try
        {
            _motionCaptureCts.Cancel();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Defaults to restoring the control window, as every failure path before recording starts
    /// does.
    /// </summary>
    public Task ResetStateAsync() => ResetStateAsync(true);

    /// <summary>
    /// The task and the progress time are cleared first. The gate is completed last, after the
    /// awaited restore, so a new capture cannot start while the control window is still being
    /// restored.
    /// </summary>
    public async Task ResetStateAsync(bool restoreControl)
    {
        _motionCaptureTask = null;
        _lastMotionProgressDispatchMs = 0;

        if (_motionCaptureCts is not null)
        {
            _motionCaptureCts.Dispose();
            _motionCaptureCts = null;
        }

        if (restoreControl)
        {
            await _host.RestoreControlIfRunningAsync();
        }

        _captureGate.Complete();
    }

    /// <summary>
    /// Waits at most two seconds so that host exit is not blocked by a recording that will not
    /// stop. On timeout the task keeps running. An OperationCanceledException thrown by the capture
    /// task itself is also logged as a timeout.
    /// </summary>
    public async Task WaitForActiveStopAsync()
    {
        if (_motionCaptureTask is null)
        {
            return;
        }

        try
        {
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _motionCaptureTask.WaitAsync(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            _logInfo?.Invoke("Resident-host exit timed out while waiting for active motion capture to stop.");
        }
        catch (Exception ex)
        {
            _logError?.Invoke("Resident-host exit failed while waiting for active motion capture to stop.", ex);
        }
    }
}
