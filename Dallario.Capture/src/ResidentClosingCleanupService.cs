namespace Dallario;

/// <summary>
/// Owns resident-host shutdown after close negotiation has reached the point where local cleanup may begin.
/// </summary>
public sealed class ResidentClosingCleanupService
{
    /// <summary>
    /// Each port is a delegate so the shell keeps ownership of the native services. This class only
    /// sequences them and never holds the objects themselves.
    /// </summary>
    private readonly Action _cancelWarmStartPreparation; private readonly Action _cancelActiveMotionCapture;
    private readonly Func<Task> _notifyPeerHostsOfShutdownAsync; private readonly Action _disposeNotificationAreaService; private readonly Action _disposeHotkeyService; private readonly Action<string, Exception>? _logError;

    /// <summary>Initializes closing cleanup with native service and logging ports.</summary>
    public ResidentClosingCleanupService(
        Action cancelWarmStartPreparation,
        Action cancelActiveMotionCapture,
        Func<Task> notifyPeerHostsOfShutdownAsync,
        Action disposeNotificationAreaService,
        Action disposeHotkeyService,
        Action<string, Exception>? logError = null)
    {
        _cancelWarmStartPreparation = cancelWarmStartPreparation ?? throw new ArgumentNullException(nameof(cancelWarmStartPreparation));
        _cancelActiveMotionCapture = cancelActiveMotionCapture ?? throw new ArgumentNullException(nameof(cancelActiveMotionCapture));
        _notifyPeerHostsOfShutdownAsync = notifyPeerHostsOfShutdownAsync ?? throw new ArgumentNullException(nameof(notifyPeerHostsOfShutdownAsync));
        _disposeNotificationAreaService = disposeNotificationAreaService ?? throw new ArgumentNullException(nameof(disposeNotificationAreaService));
        _disposeHotkeyService = disposeHotkeyService ?? throw new ArgumentNullException(nameof(disposeHotkeyService));
        _logError = logError;
    }

    /// <summary>
    /// Cancels owned work and disposes native services. Backend-initiated peer shutdown skips the outbound peer notification to avoid echo loops.
    /// </summary>
    public void Run(bool peerShutdownRequested)
    {
        // Every step gets its own try/catch, so one failing port cannot stop the later disposals.
        // Failures are only logged, and when no logger is supplied they are dropped silently.
        try { _cancelWarmStartPreparation(); } catch (Exception ex) { _logError?.Invoke("Canceling warm-start preparation during resident-host shutdown failed.", ex); }
        try { _cancelActiveMotionCapture(); } catch (Exception ex) { _logError?.Invoke("Canceling active motion capture during resident-host shutdown failed.", ex); }
        // This blocks on the async notification so it finishes before the notification-area and
        // hotkey services are disposed; it runs off the calling UI thread, so its continuations do
        // not wait for the thread that blocks on them. When the shutdown came from a peer, the
        // notification is skipped so the peer does not receive its own shutdown back.
        if (!peerShutdownRequested) { try { Task.Run(_notifyPeerHostsOfShutdownAsync).GetAwaiter().GetResult(); } catch (Exception ex) { _logError?.Invoke("Sending peer-host shutdown notifications during resident-host shutdown failed.", ex); } }
        // Disposal comes after cancellation and peer notification, so in-flight work has been told
        // to stop before its native services disappear.
        try { _disposeNotificationAreaService(); } catch (Exception ex) { _logError?.Invoke("Disposing the notification-area service during resident-host shutdown failed.", ex); }
        try { _disposeHotkeyService(); } catch (Exception ex) { _logError?.Invoke("Disposing the hotkey service during resident-host shutdown failed.", ex); }
    }
}
