/*
 * Names how a launch was dispatched and which single-instance request kinds exist.
 */
namespace Dallario.Services;

public enum HostProcessDispatchOutcome
{
    ReusedExistingPrimary,
    StartedNewProcess,
    StartedAfterPeerShutdown
}

internal enum SingleInstanceIpcRequestKind
{
    Dispatch,
    Probe,
    Shutdown
}
