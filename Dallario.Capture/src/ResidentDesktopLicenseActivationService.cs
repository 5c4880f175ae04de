/*
 * Activates the current device's license against a backend and turns the outcome into a license
 * state snapshot. ActivateCurrentDeviceAsync first obtains an activation proof through an injected
 * delegate. It then sends that proof, the local device identity and the installed version in one
 * activation request through a second delegate. A successful response is saved through the storage
 * service, and the state is then read back through the workflow service rather than built from the
 * response. Backend policy denials become policy-decision snapshots, and other failures except
 * cancellation become failed snapshots.
 */
using System.Reflection;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed class ResidentDesktopLicenseActivationService
{
    private readonly Func<CancellationToken, Task<DesktopAuthActivationProofResponse>> _requestActivationProofAsync;
    private readonly Func<DeviceLicenseActivationRequest, CancellationToken, Task<DeviceLicenseActivationResponse>> _activateDeviceLicenseAsync;
    private readonly LocalLicenseStorageService _licenseStorageService;
    private readonly DeviceIdentityService _deviceIdentityService;
    private readonly ResidentDesktopLicenseWorkflowService _licenseWorkflowService;
    private readonly DesktopLicenseStatePresentationService _presentationService;
    private readonly Func<string> _resolveInstalledVersion;

    /// <summary>
    /// Only the two backend delegates are required; each other collaborator falls back to a default
    /// instance, and the version resolver falls back to the entry-assembly lookup below.
    /// </summary>
    internal ResidentDesktopLicenseActivationService(
        Func<CancellationToken, Task<DesktopAuthActivationProofResponse>> requestActivationProofAsync,
        Func<DeviceLicenseActivationRequest, CancellationToken, Task<DeviceLicenseActivationResponse>> activateDeviceLicenseAsync,
        LocalLicenseStorageService? licenseStorageService = null,
        DeviceIdentityService? deviceIdentityService = null,
        ResidentDesktopLicenseWorkflowService? licenseWorkflowService = null,
        DesktopLicenseStatePresentationService? presentationService = null,
        Func<string>? resolveInstalledVersion = null)
    {
        _requestActivationProofAsync = requestActivationProofAsync
            ?? throw new ArgumentNullException(nameof(requestActivationProofAsync));
        _activateDeviceLicenseAsync = activateDeviceLicenseAsync
            ?? throw new ArgumentNullException(nameof(activateDeviceLicenseAsync));
        _licenseStorageService = licenseStorageService ?? new LocalLicenseStorageService();
        _deviceIdentityService = deviceIdentityService ?? new DeviceIdentityService();
        _licenseWorkflowService = licenseWorkflowService ?? new ResidentDesktopLicenseWorkflowService();
        _presentationService = presentationService ?? new DesktopLicenseStatePresentationService();
        _resolveInstalledVersion = resolveInstalledVersion ?? ResolveInstalledVersion;
    }

    public async Task<DesktopLicenseStateSnapshot> ActivateCurrentDeviceAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The proof is requested before the device identity is resolved, so a failing proof
            // request never reaches ResolveOrCreate in this attempt.
            var activationProof = await _requestActivationProofAsync(cancellationToken);
            var deviceIdentity = _deviceIdentityService.ResolveOrCreate();
            var response = await _activateDeviceLicenseAsync(
                new DeviceLicenseActivationRequest(
                    ActivationProof: activationProof.ActivationProof,
                    DeviceId: deviceIdentity.DeviceId,
                    InstallationId: deviceIdentity.InstallationId,
                    DeviceKeyName: deviceIdentity.DeviceKeyName,
                    DeviceKeyThumbprint: deviceIdentity.DeviceKeyThumbprint,
                    DevicePublicKeyPem: deviceIdentity.PublicKeyPem,
                    InstalledVersion: _resolveInstalledVersion()),
                cancellationToken);

            // The returned snapshot comes from re-loading and validating stored state, so a saved
            // license that fails local validation is reported that way rather than as success.
            _licenseStorageService.Save(response.License);
            return _licenseWorkflowService.ResolveCurrentState();
        }
        catch (DesktopAuthBackendException exception) when (TryMapPolicyDecision(exception.PolicyDecision, out var status))
        {
            return _presentationService.CreatePolicyDecision(
                status,
                CreatePolicyDecisionMessage(exception.ErrorDescription, status));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return _presentationService.CreateFailed($"License activation failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Null or whitespace descriptions give null. The prefix check is case-insensitive, so a
    /// description that already carries the prefix is kept as is. For the three denial statuses,
    /// "Seat limit" becomes "License blocked: Seat limit", and any other status keeps the text
    /// unchanged.
    /// </summary>
    private static string? CreatePolicyDecisionMessage(string? errorDescription, DesktopLicenseStatus status)
    {
        if (string.IsNullOrWhiteSpace(errorDescription))
        {
            return null;
        }

        return errorDescription.StartsWith("License blocked:", StringComparison.OrdinalIgnoreCase)
            ? errorDescription
            : status switch
            {
                DesktopLicenseStatus.ActivationDenied => $"License blocked: {errorDescription}",
                DesktopLicenseStatus.RefreshDenied => $"License blocked: {errorDescription}",
                DesktopLicenseStatus.UpgradeDenied=> $"License blocked: {errorDescription}",
                _ => errorDescription
            };
    }

    /// <summary>
    /// Lower-casing makes matching case-insensitive, so "DENIED_REFRESH" maps to RefreshDenied;
    /// null or any other value yields Unknown and a false result.
    /// </summary>
    private static bool TryMapPolicyDecision(string? policyDecision, out DesktopLicenseStatus status)
    {
        status = policyDecision?.ToLowerInvariant() switch
        {
            "denied_activation" => DesktopLicenseStatus.ActivationDenied,
            "denied_refresh" => DesktopLicenseStatus.RefreshDenied,
            "denied_upgrade" => DesktopLicenseStatus.UpgradeDenied,
            _ => DesktopLicenseStatus.Unknown
        };

        return status != DesktopLicenseStatus.Unknown;
    }

    private static string ResolveInstalledVersion()
    {
        var versionService = new DallarioProductVersionService(metadataAssembly: Assembly.GetEntryAssembly());
        return versionService.ResolveCurrentVersion();
    }
}
