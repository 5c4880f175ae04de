/*
 * Sends hide, restore, open and shutdown messages to the editor and control peer hosts through
 * injected delegates. A hide waits a short fixed pause only when the bridge send reports delivery.
 * Restoring the control window never throws, and it logs an unavailable control host once until a
 * successful restore re-arms the warning. Shutdown sends both peer requests at once under a single
 * shared timeout.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dallario;

public sealed class ResidentPeerHostOrchestrationService
{
    /// <summary>
    /// Fixed pauses after a hide that was delivered: 140 ms for the editor and 110 ms for the
    /// control window. No pause happens when the send returns false.
    /// </summary>
    private static readonly TimeSpan HideEditorDelay = TimeSpan.FromMilliseconds(140);
    private static readonly TimeSpan HideControlDelay = TimeSpan.FromMilliseconds(110);

    /// <summary>
    /// These return false when the message could not be delivered; for the control host, false is
    /// logged as unavailable.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, Task<bool>> _trySendEditorBridgeAsync;
    private readonly Func<IReadOnlyList<string>, Task<bool>> _trySendControlBridgeAsync;
    private readonly Func<IReadOnlyList<string>, Task> _dispatchEditorAsync;
    private readonly Func<IReadOnlyList<string>, Task> _dispatchControlAsync;
    private readonly Func<CancellationToken, Task> _requestEditorShutdownAsync;
    private readonly Func<CancellationToken, Task> _requestControlShutdownAsync;
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
    /// <summary>
    /// Defaults to 750 ms, which covers both shutdown requests together, not each one.
    /// </summary>
    private readonly TimeSpan _shutdownTimeout;
    private readonly Action<string>? _logInfo;
    private readonly Action<string, Exception>? _logError;

    /// <summary>
    /// Set after the first unavailability log, suppressing repeats until
    /// ResetControlBridgeAvailabilityWarning clears it.
    /// </summary>
    private bool _controlBridgeAvailabilityWarningLogged;

    public ResidentPeerHostOrchestrationService(
        Func<IReadOnlyList<string>, Task<bool>> trySendEditorBridgeAsync,
        Func<IReadOnlyList<string>, Task<bool>> trySendControlBridgeAsync,
        Func<IReadOnlyList<string>, Task> dispatchEditorAsync,
        Func<IReadOnlyList<string>, Task> dispatchControlAsync,
        Func<CancellationToken, Task> requestEditorShutdownAsync,
        Func<CancellationToken, Task> requestControlShutdownAsync,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        TimeSpan? shutdownTimeout = null,
        Action<string>? logInfo = null,
        Action<string, Exception>? logError = null)
    {
        _trySendEditorBridgeAsync = trySendEditorBridgeAsync ?? throw new ArgumentNullException(nameof(trySendEditorBridgeAsync));
        _trySendControlBridgeAsync = trySendControlBridgeAsync ?? throw new ArgumentNullException(nameof(trySendControlBridgeAsync));
        _dispatchEditorAsync = dispatchEditorAsync ?? throw new ArgumentNullException(nameof(dispatchEditorAsync));
        _dispatchControlAsync = dispatchControlAsync ?? throw new ArgumentNullException(nameof(dispatchControlAsync));
        _requestEditorShutdownAsync = requestEditorShutdownAsync ?? throw new ArgumentNullException(nameof(requestEditorShutdownAsync));
        _requestControlShutdownAsync = requestControlShutdownAsync ?? throw new ArgumentNullException(nameof(requestControlShutdownAsync));
        _delayAsync = delayAsync ?? Task.Delay;
        _shutdownTimeout = shutdownTimeout ?? TimeSpan.FromMilliseconds(750);
        _logInfo = logInfo;
        _logError = logError;
    }

    /// <summary>
    /// The token only affects the pause, not the send. A canceled pause throws
    /// OperationCanceledException after the hide message has already gone out.
    /// </summary>
    public async Task HideEditorIfRunningAsync(CancellationToken cancellationToken = default)
    {
        if (await _trySendEditorBridgeAsync(["--hide-for-capture"]))
        {
            await _delayAsync(HideEditorDelay, cancellationToken);
        }
    }

    public async Task HideControlIfRunningAsync(CancellationToken cancellationToken = default)
    {
        if (await _trySendControlBridgeAsync(["--hide-for-capture"]))
        {
            await _delayAsync(HideControlDelay, cancellationToken);
        }
    }

    /// <summary>
    /// Every exception is logged and swallowed, so cleanup code that calls this continues.
    /// </summary>
    public async Task RestoreControlIfRunningAsync()
    {
        try
        {
            if (await _trySendControlBridgeAsync(["--restore-after-capture"]))
            {
                // A successful restore re-arms the warning, so a later outage is logged again.
                ResetControlBridgeAvailabilityWarning();
            }
            else
            {
                ReportControlBridgeUnavailable("Control restore");
            }
        }
        catch (Exception ex)
        {
            _logError?.Invoke("Restoring Dallario.Control after capture failed.", ex);
        }
    }

    /// <summary>
    /// An empty argument list is sent to open the peer with no command.
    /// </summary>
    public Task OpenEditorAsync()
        => _dispatchEditorAsync([]);

    public Task OpenControlAsync()
        => _dispatchControlAsync([]);

    public async Task NotifyPeerHostsOfShutdownAsync(CancellationToken cancellationToken = default)
    {
        // Linking means either the caller's token or the timeout cancels both requests. With the
        // default, both share a single 750 ms window.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedCancellation.CancelAfter(_shutdownTimeout);

        var editorTask = _requestEditorShutdownAsync(linkedCancellation.Token);
        var controlTask = _requestControlShutdownAsync(linkedCancellation.Token);

        // Both requests are started before this await, so they run concurrently. If either one
        // faults or is canceled, the await throws.
        await Task.WhenAll(editorTask, controlTask);
    }

    /// <summary>
    /// For example, the first failed restore logs "Control restore skipped because Dallario.Control
    /// was unavailable.", and later failures stay silent until a successful restore resets the
    /// flag.
    /// </summary>
    public void ReportControlBridgeUnavailable(string operationLabel)
    {
        if (_controlBridgeAvailabilityWarningLogged)
        {
            return;
        }

        _controlBridgeAvailabilityWarningLogged = true;
        _logInfo?.Invoke($"{operationLabel} skipped because Dallario.Control was unavailable.");
    }

    public void ResetControlBridgeAvailabilityWarning()
        => _controlBridgeAvailabilityWarningLogged = false;
}
