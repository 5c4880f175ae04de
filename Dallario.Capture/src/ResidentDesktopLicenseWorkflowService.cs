/*
 * Computes the current license state by loading the stored license and the existing device
 * identity. It validates them together against trusted signing keys, the installed version and the
 * current time, then hands the result to the presentation service. Every collaborator and input
 * source can be injected; the defaults use local services, the entry assembly's version and the
 * system UTC clock. Any exception during loading or validation becomes a failed snapshot instead
 * of propagating.
 */
using System.Reflection;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed class ResidentDesktopLicenseWorkflowService
{
    private readonly LocalLicenseStorageService _licenseStorageService;
    private readonly DeviceIdentityService _deviceIdentityService;
    private readonly DesktopLicenseStatePresentationService _presentationService;
    private readonly Func<IReadOnlyDictionary<string, byte[]>> _resolveTrustedSigningKeys;
    private readonly Func<Version> _resolveInstalledVersion;
    private readonly Func<DateTimeOffset> _utcNow;

    public ResidentDesktopLicenseWorkflowService(
        LocalLicenseStorageService? licenseStorageService = null,
        DeviceIdentityService? deviceIdentityService = null,
        DesktopLicenseStatePresentationService? presentationService = null,
        Func<IReadOnlyDictionary<string, byte[]>>? resolveTrustedSigningKeys = null,
        Func<Version>? resolveInstalledVersion = null,
        Func<DateTimeOffset>? utcNow = null)
    {
        _licenseStorageService = licenseStorageService ?? new LocalLicenseStorageService();
        _deviceIdentityService = deviceIdentityService ?? new DeviceIdentityService();
        _presentationService = presentationService ?? new DesktopLicenseStatePresentationService();
        // The default lambda builds a new trust bundle service on each call, so keys are resolved
        // again every time ResolveCurrentState runs.
        _resolveTrustedSigningKeys = resolveTrustedSigningKeys
            ?? (() => new LocalLicenseTrustBundleService().ResolveTrustedSigningKeys());
        _resolveInstalledVersion = resolveInstalledVersion ?? ResolveInstalledVersion;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public DesktopLicenseStateSnapshot ResolveCurrentState()
    {
        try
        {
            var license = _licenseStorageService.Load();
            var identity = _deviceIdentityService.LoadExisting();
            // A new validator is constructed per call with freshly resolved keys, so no validator
            // instance carries over between calls.
            var validation = new LocalLicenseValidationService(_resolveTrustedSigningKeys()).Validate(
                license: license,
                deviceIdentity: identity,
                installedVersion: _resolveInstalledVersion(),
                nowUtc: _utcNow());
            return _presentationService.CreateFromValidationResult(validation, license);
        }
        catch (Exception exception)
        {
            return _presentationService.CreateFailed($"License validation failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Returns a Version, unlike the string form used by the activation service, because Validate
    /// is given a Version here.
    /// </summary>
    private static Version ResolveInstalledVersion()
    {
        var versionService = new DallarioProductVersionService(metadataAssembly: Assembly.GetEntryAssembly());
        return versionService.ResolveCurrentVersionAsSystemVersion();
    }
}
