using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Outcome of one request to a primary instance. The peer values describe the primary that
/// answered and stay null when none did.
/// </summary>
public sealed record SingleInstanceDispatchResult(
    SingleInstanceDispatchStatus Status,
    string? PeerDeploymentStamp = null,
    int? PeerProtocolVersion = null);
