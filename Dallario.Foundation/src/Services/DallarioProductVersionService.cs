/*
 * Produces the product version as a normalized semantic-version string and, when needed, as a
 * three-part System.Version. The lookup order is: a constructor override, but only if it
 * normalizes; then an injected assembly, which throws on a bad stamp; then the entry assembly;
 * then this class's own assembly. If none of these works, it throws. Normalization drops build
 * metadata after '+', keeps any pre-release suffix and cuts the numeric core to three non-negative
 * integer segments. The System.Version form reuses the normalized string and drops the suffix.
 */
using System.Reflection;

namespace Dallario.Services;

public sealed class DallarioProductVersionService
{
    public const string ProductVersionMetadataKey = "DallarioProductVersion";

    private readonly Assembly? _metadataAssembly;
    private readonly string? _versionOverride;

    public DallarioProductVersionService(string? versionOverride = null, Assembly? metadataAssembly = null)
    {
        _versionOverride = versionOverride;
        _metadataAssembly = metadataAssembly;
    }

    public string ResolveCurrentVersion()
    {
        // An override that fails to normalize, such as "abc", is silently ignored and resolution
        // falls through to assembly metadata, unlike the channel override, which is returned
        // as-is.
        if (TryNormalizeSemVer(_versionOverride, out var normalizedOverride))
        {
            return normalizedOverride;
        }

        if (_metadataAssembly is not null)
        {
            return ResolveVersionFromAssemblyOrThrow(_metadataAssembly);
        }

        if (TryResolveVersionFromAssembly(Assembly.GetEntryAssembly(), out var version))
        {
            return version;
        }

        if (TryResolveVersionFromAssembly(typeof(DallarioProductVersionService).Assembly, out version))
        {
            return version;
        }

        throw new InvalidOperationException(
            $"The current binary does not expose a valid '{ProductVersionMetadataKey}' assembly metadata stamp. Refusing to infer a product version from mutable fallback metadata.");
    }

    public Version ResolveCurrentVersionAsSystemVersion()
    {
        // Only the text before the first '-' is kept, so "2.5.1-beta.3" becomes "2.5.1", which
        // splits into ["2","5","1"] and gives Version(2,5,1). Any segment that is missing or fails
        // to parse becomes 0.
        var segments = ResolveCurrentVersion()
            .Split('-', 2, StringSplitOptions.None)[0]
            .Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var major = segments.Length > 0 && int.TryParse(segments[0], out var parsedMajor) ? parsedMajor : 0;
        var minor = segments.Length > 1 && int.TryParse(segments[1], out var parsedMinor) ? parsedMinor : 0;
        var build = segments.Length > 2 && int.TryParse(segments[2], out var parsedBuild) ? parsedBuild : 0;

        return new Version(major, minor, build);
    }

    internal static bool TryNormalizeSemVer(string? value, out string normalizedVersion)
    {
        normalizedVersion = string.Empty;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        // Build metadata is removed before the pre-release split, so "1.2.3+sha-x" becomes
        // "1.2.3", and a '-' inside the metadata never becomes a pre-release suffix.
        var metadataIndex = trimmed.IndexOf('+');
        if (metadataIndex >= 0)
        {
            trimmed = trimmed[..metadataIndex];
        }

        // Only the first '-' splits, so a suffix like "-rc.1-hotfix" is kept whole, with its
        // leading dash.
        var prereleaseIndex = trimmed.IndexOf('-');
        var corePart = prereleaseIndex >= 0 ? trimmed[..prereleaseIndex] : trimmed;
        var suffix = prereleaseIndex >= 0 ? trimmed[prereleaseIndex..] : string.Empty;

        var segments = corePart.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length < 3 || !segments.Take(3).All(segment => int.TryParse(segment, out var parsed) && parsed >= 0))
        {
            return false;
        }

        normalizedVersion = $"{segments[0]}.{segments[1]}.{segments[2]}{suffix}";
        return true;
    }

    private static bool TryResolveVersionFromAssembly(Assembly? assembly, out string resolvedVersion)
    {
        resolvedVersion = string.Empty;

        // A null assembly short-circuits to false, and resolvedVersion stays empty.
        return assembly is not null
               && TryNormalizeSemVer(
                   AssemblyMetadataResolver.ResolveFirstValue(assembly, ProductVersionMetadataKey),
                   out resolvedVersion);
    }

    private static string ResolveVersionFromAssemblyOrThrow(Assembly assembly)
    {
        if (!TryResolveVersionFromAssembly(assembly, out var resolvedVersion))
        {
            throw new InvalidOperationException(
                $"The current binary does not expose a valid '{ProductVersionMetadataKey}' assembly metadata stamp. Refusing to infer a product version from mutable fallback metadata.");
        }

        return resolvedVersion;
    }
}
