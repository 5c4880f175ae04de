/*
 * Resolves which release channel (Dev, Test or Live) the running binary belongs to, and whether
 * developer configuration overrides may apply. The order is: an explicit constructor override,
 * then an injected assembly whose stamp must parse or the call throws, then the entry assembly,
 * then the assembly holding this class. If none of these gives a parseable stamp, it throws rather
 * than defaulting. Developer overrides need both the resolved Dev channel and an environment
 * variable set to "1". The environment lookup can be injected so tests can supply values.
 */
using System.Reflection;
using Dallario.Models;

namespace Dallario.Services;

public sealed class DallarioChannelService
{
    public const string ChannelMetadataKey = "DallarioChannel";
    public const string DeveloperConfigurationOverrideEnvironmentVariable = "DALLARIO_ENABLE_DEVELOPER_CONFIGURATION_OVERRIDES";

    private readonly Assembly? _metadataAssembly;
    /// <summary>
    /// Falls back to Environment.GetEnvironmentVariable when no delegate is passed, so tests can
    /// inject values without touching the process environment.
    /// </summary>
    private readonly Func<string, string?> _getEnvironmentVariable;
    private readonly DallarioReleaseChannel? _channelOverride;

    public DallarioChannelService(
        DallarioReleaseChannel? channelOverride = null,
        Assembly? metadataAssembly = null,
        Func<string, string?>? getEnvironmentVariable = null)
    {
        _channelOverride = channelOverride;
        _metadataAssembly = metadataAssembly;
        _getEnvironmentVariable = getEnvironmentVariable ?? Environment.GetEnvironmentVariable;
    }

    public DallarioReleaseChannel ResolveCurrentChannel()
    {
        if (_channelOverride.HasValue)
        {
            return _channelOverride.Value;
        }

        // An injected assembly is authoritative: a missing or unparseable stamp throws here
        // instead of falling through to the entry or own assembly.
        if (_metadataAssembly is not null)
        {
            return ResolveChannelFromAssemblyOrThrow(_metadataAssembly);
        }

        // GetEntryAssembly can return null, and TryResolveChannelFromAssembly treats null as a
        // failed lookup, so resolution moves on to this class's own assembly.
        if (TryResolveChannelFromAssembly(Assembly.GetEntryAssembly(), out var channel))
        {
            return channel;
        }

        if (TryResolveChannelFromAssembly(typeof(DallarioChannelService).Assembly, out channel))
        {
            return channel;
        }

        throw new InvalidOperationException(
            $"The current binary does not expose a valid '{ChannelMetadataKey}' assembly metadata stamp. Refusing to fall back to an implicit channel.");
    }

    public bool DeveloperConfigurationOverridesEnabled()
    {
        // Channel resolution runs first and may throw. Because of short-circuiting, the variable
        // is read only on Dev. After trimming it must equal "1" exactly, so " 1 " passes while
        // "true" or "01" does not.
        return ResolveCurrentChannel() == DallarioReleaseChannel.Dev
               && string.Equals(
                   _getEnvironmentVariable(DeveloperConfigurationOverrideEnvironmentVariable)?.Trim(),
                   "1",
                   StringComparison.Ordinal);
    }

    public static bool TryParse(string? value, out DallarioReleaseChannel channel)
    {
        // On failure the out value is still Dev, so callers must rely on the return value and not
        // on channel to know whether parsing worked.
        channel = DallarioReleaseChannel.Dev;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Trimmed and lower-cased before matching, so " LIVE " gives Live while any other word
        // returns false.
        return value.Trim().ToLowerInvariant() switch
        {
            "dev" => Assign(DallarioReleaseChannel.Dev, out channel),
            "test" => Assign(DallarioReleaseChannel.Test, out channel),
            "live" => Assign(DallarioReleaseChannel.Live, out channel),
            _ => false
        };
    }

    /// <summary>
    /// Lets each switch arm set the out value and yield true in a single expression.
    /// </summary>
    private static bool Assign(DallarioReleaseChannel resolvedChannel, out DallarioReleaseChannel channel)
    {
        channel = resolvedChannel;
        return true;
    }

    private static bool TryResolveChannelFromAssembly(
        Assembly? assembly,
        out DallarioReleaseChannel channel)
    {
        channel = DallarioReleaseChannel.Dev;

        // A null assembly short-circuits to false without asking the resolver.
        return assembly is not null
               && TryParse(AssemblyMetadataResolver.ResolveFirstValue(assembly, ChannelMetadataKey), out channel);
    }

    private static DallarioReleaseChannel ResolveChannelFromAssemblyOrThrow(Assembly assembly)
    {
        if (!TryResolveChannelFromAssembly(assembly, out var channel))
        {
            throw new InvalidOperationException(
                $"The current binary does not expose a valid '{ChannelMetadataKey}' assembly metadata stamp. Refusing to fall back to an implicit channel.");
        }

        return channel;
    }
}
