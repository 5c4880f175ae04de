/*
 * Immutable value record grouping a host's identity fields, with Describe rendering all five on
 * one line.
 */
namespace Dallario.Models;

public sealed record HostRuntimeIdentity(
    string InstanceScope,
    string ScopeToken,
    string DeploymentStamp,
    int ProtocolVersion,
    string BaseDirectory)
{
    /// <summary>
    /// Only the protocol version is unquoted, and a null string field prints as empty quotes.
    /// </summary>
    public string Describe() =>
        $"Scope='{InstanceScope}', ScopeToken='{ScopeToken}', DeploymentStamp='{DeploymentStamp}', ProtocolVersion={ProtocolVersion}, BaseDirectory='{BaseDirectory}'";
}
