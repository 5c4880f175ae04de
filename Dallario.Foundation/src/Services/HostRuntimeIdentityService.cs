using System.Security.Cryptography;
using System.Text;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Resolves the identity of this install. The three programs run from one folder, so they share
/// the scope token taken from that folder and the deployment stamp of the Foundation build they
/// load; another install gets its own pipes and mutexes.
/// </summary>
public sealed class HostRuntimeIdentityService
{
    /// <summary>
    /// Version of the "SNX2" framed request and reply; a peer with another version is incompatible.
    /// </summary>
    private const int ProtocolVersion = 2;

    public HostRuntimeIdentity Resolve()
    {
        var baseDirectory = AppContext.BaseDirectory;
        var instanceScope = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory));
        // Windows paths ignore letter case, so the token does too. 16 hex characters keep the pipe
        // and mutex names short.
        var scopeToken = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(instanceScope.ToUpperInvariant())))[..16]
            .ToLowerInvariant();
        // The module version id changes with every build of the library and is the same for every
        // program that loads this copy of it.
        var deploymentStamp = typeof(HostRuntimeIdentityService).Assembly.ManifestModule.ModuleVersionId.ToString("N");

        return new HostRuntimeIdentity(instanceScope, scopeToken, deploymentStamp, ProtocolVersion, baseDirectory);
    }
}
