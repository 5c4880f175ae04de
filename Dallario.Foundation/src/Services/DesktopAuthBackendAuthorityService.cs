/*
 * Picks the base URL of the desktop auth backend. On the Dev channel, when the override switch is
 * "1", a non-blank URL from the environment wins. Otherwise the current channel maps to one of
 * three fixed URLs. The parsing helpers make the result absolute and end it with a slash, and the
 * client service reuses them for its own base URLs.
 */
using Dallario.Models;

namespace Dallario.Services;

public sealed class DesktopAuthBackendAuthorityService
{
    public const string TestBaseUrl = "https://api.test.dallario.example/";
    public const string LiveBaseUrl = "https://api.dallario.example/";
    public const string DevBaseUrl = "http://127.0.0.1:8787/";

    private readonly DallarioChannelService _channelService;
    private readonly Func<string, string?> _getEnvironmentVariable;

    public DesktopAuthBackendAuthorityService(
        DallarioChannelService? channelService = null,
        Func<string, string?>? getEnvironmentVariable = null)
    {
        // The same reader goes to a default channel service, so the channel and the override are
        // read from one source of environment values.
        _getEnvironmentVariable = getEnvironmentVariable ?? Environment.GetEnvironmentVariable;
        _channelService = channelService ?? new DallarioChannelService(getEnvironmentVariable: _getEnvironmentVariable);
    }

    public Uri ResolveBaseUri()
    {
        // Overrides count only on Dev; on Test or Live a set URL variable is ignored.
        if (DeveloperConfigurationOverridesEnabled())
        {
            var overrideBaseUrl = _getEnvironmentVariable("DALLARIO_AUTH_BACKEND_BASE_URL");
            if (!string.IsNullOrWhiteSpace(overrideBaseUrl))
            {
                return ParseAbsoluteUri(overrideBaseUrl);
            }
        }

        return GetDefaultBaseUri(_channelService.ResolveCurrentChannel());
    }

    private bool DeveloperConfigurationOverridesEnabled()
    {
        // The value is trimmed and compared exactly, so " 1 " enables overrides but "true" or
        // "yes" do not.
        return _channelService.ResolveCurrentChannel() == DallarioReleaseChannel.Dev
               && string.Equals(
                   _getEnvironmentVariable("DALLARIO_ENABLE_DEVELOPER_CONFIGURATION_OVERRIDES")?.Trim(),
                   "1",
                   StringComparison.Ordinal);
    }

    public static Uri GetDefaultBaseUri(DallarioReleaseChannel channel)
    {
        return channel switch
        {
            DallarioReleaseChannel.Dev => new Uri(DevBaseUrl, UriKind.Absolute),
            DallarioReleaseChannel.Test => new Uri(TestBaseUrl, UriKind.Absolute),
            DallarioReleaseChannel.Live => new Uri(LiveBaseUrl, UriKind.Absolute),
            _ => throw new ArgumentOutOfRangeException(nameof(channel), channel, "Unknown Dallario channel."),
        };
    }

    internal static Uri ParseAbsoluteUri(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var absoluteUri))
        {
            throw new InvalidOperationException("Desktop auth backend base URL must be an absolute URI.");
        }

        return EnsureTrailingSlash(absoluteUri);
    }

    internal static Uri EnsureTrailingSlash(Uri baseUri)
    {
        return baseUri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
            ? baseUri
            : new Uri($"{baseUri.AbsoluteUri}/", UriKind.Absolute);
    }
}
