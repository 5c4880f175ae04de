namespace Dallario;

/// <summary>
/// Joins the resident host's three ways out: an explicit exit that notifies the peers, a shutdown
/// asked for by a peer (which must not notify them back), and the window's closing cleanup.
/// </summary>
internal sealed class ResidentShutdownLifecycleService
{
    private readonly Func<ResidentClosingCleanupService> _resolveCleanup;
    private readonly Func<ResidentPeerHostOrchestrationService> _resolveOrchestration;
    private readonly IResidentShutdownLifecycleHost _host;

    public ResidentShutdownLifecycleService(
        Func<ResidentClosingCleanupService> resolveCleanup,
        Func<ResidentPeerHostOrchestrationService> resolveOrchestration,
        IResidentShutdownLifecycleHost host)
    {
        _resolveCleanup = resolveCleanup ?? throw new ArgumentNullException(nameof(resolveCleanup));
        _resolveOrchestration = resolveOrchestration ?? throw new ArgumentNullException(nameof(resolveOrchestration));
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    /// <summary>
    /// The cleanup skips the peer notification when the shutdown came from a peer.
    /// </summary>
    public void HandleClosing(bool peerShutdownRequested)
    {
        _resolveCleanup().Run(peerShutdownRequested);
    }

    public Task NotifyPeerHostsForExplicitExitAsync()
    {
        return _resolveOrchestration().NotifyPeerHostsOfShutdownAsync(CancellationToken.None);
    }

    /// <summary>
    /// Marks the shutdown as peer-requested first, so the closing cleanup that follows does not send
    /// shutdown requests back to the peers (an explicit exit has already notified them).
    /// </summary>
    public void RequestApplicationShutdown()
    {
        _host.MarkPeerShutdownRequested();
        _host.RequestApplicationShutdownCore();
    }
}
