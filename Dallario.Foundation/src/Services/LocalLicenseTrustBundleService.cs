namespace Dallario.Services;

/// <summary>
/// Resolves the signing keys a local license may be signed with. No key ships with the app: the
/// bundle holds only the key read from the environment, and only where developer configuration
/// overrides are enabled (Dev channel with the opt-in flag). Otherwise it is empty and every
/// license validates as untrusted.
/// </summary>
public sealed class LocalLicenseTrustBundleService
{
    private readonly DallarioChannelService _channelService;
    private readonly LocalLicenseTrustedSigningKeyService _signingKeyService;

    public LocalLicenseTrustBundleService(
        DallarioChannelService? channelService = null,
        LocalLicenseTrustedSigningKeyService? signingKeyService = null)
    {
        _channelService = channelService ?? new DallarioChannelService();
        _signingKeyService = signingKeyService ?? new LocalLicenseTrustedSigningKeyService();
    }

    public IReadOnlyDictionary<string, byte[]> ResolveTrustedSigningKeys()
    {
        return _channelService.DeveloperConfigurationOverridesEnabled()
            ? _signingKeyService.LoadFromEnvironment()
            : new Dictionary<string, byte[]>();
    }
}
