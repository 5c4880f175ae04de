/*
 * Decides whether a locally stored license lets the installed client start. Validate runs its
 * checks in a fixed order and returns the first failure as a Blocked result carrying a status and
 * message. Structure, format, algorithm, policy and signature are checked before payload fields
 * are compared with the device identity, the installed version and the clock. A license that
 * passes every check is Allowed, or RefreshDue once its refresh time has been reached. Trusted
 * keys map a signing-key id to SubjectPublicKeyInfo bytes.
 */
using Dallario.Models;

namespace Dallario.Services;

public sealed class LocalLicenseValidationService
{
    /// <summary>
    /// The format version must match exactly, while the policy version passes when it is lower or
    /// equal, so a policy version of 0 is accepted.
    /// </summary>
    public const int SupportedFormatVersion = 1;
    public const int SupportedPolicyVersion = 1;

    private readonly IReadOnlyDictionary<string, byte[]> _trustedSigningKeys;

    public LocalLicenseValidationService(IReadOnlyDictionary<string, byte[]> trustedSigningKeys)
    {
        // An empty map is accepted, but then every complete license stops at UntrustedSigningKey.
        _trustedSigningKeys = trustedSigningKeys ?? throw new ArgumentNullException(nameof(trustedSigningKeys));
    }

    public LocalLicenseValidationResult Validate(
        LocalLicenseDocument? license,
        DeviceIdentitySnapshot? deviceIdentity,
        Version installedVersion,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(installedVersion);

        if (license is null)
        {
            return LocalLicenseValidationResult.Blocked(LocalLicenseValidationStatus.LicenseMissing, "No local license is available.");
        }

        if (deviceIdentity is null)
        {
            // A missing identity reuses the DeviceMismatch status rather than having a status of
            // its own.
            return LocalLicenseValidationResult.Blocked(LocalLicenseValidationStatus.DeviceMismatch, "No local device identity is available.");
        }

        // IsUsable runs before any payload field is read, which guarantees that Payload is not
        // null for every later check.
        if (!IsUsable(license))
        {
            return LocalLicenseValidationResult.Blocked(LocalLicenseValidationStatus.MalformedLicense, "The local license is incomplete.");
        }

        if (license.FormatVersion != SupportedFormatVersion)
        {
            return LocalLicenseValidationResult.Blocked(
                LocalLicenseValidationStatus.UnsupportedFormatVersion,
                "The local license format is not supported by this client.");
        }

        if (!string.Equals(license.SignatureAlgorithm, "ES256", StringComparison.Ordinal))
        {
            return LocalLicenseValidationResult.Blocked(
                LocalLicenseValidationStatus.UnsupportedSignatureAlgorithm,
                "The local license signature algorithm is not supported.");
        }

        if (license.Payload.PolicyVersion > SupportedPolicyVersion)
        {
            return LocalLicenseValidationResult.Blocked(
                LocalLicenseValidationStatus.UnsupportedPolicyVersion,
                "The local license policy version is not supported by this client.");
        }

        // The key is chosen by the id the license itself names, so an unknown id is rejected
        // before any signature work is done.
        if (!_trustedSigningKeys.TryGetValue(license.SigningKeyId, out var publicKeySpki))
        {
            return LocalLicenseValidationResult.Blocked(
                LocalLicenseValidationStatus.UntrustedSigningKey,
                "The local license signing key is not trusted by this client.");
        }

        // Verification happens before the device, installation and key bindings are compared, so
        // those comparisons only run for a license whose signature checks out against a trusted
        // key.
        if (!LocalLicenseSignatureService.Verify(license, publicKeySpki))
        {
            return LocalLicenseValidationResult.Blocked(LocalLicenseValidationStatus.SignatureInvalid, "The local license signature is invalid.");
        }

        if (!string.Equals(license.Payload.DeviceId, deviceIdentity.DeviceId, StringComparison.Ordinal))
        {
            return LocalLicenseValidationResult.Blocked(LocalLicenseValidationStatus.DeviceMismatch, "The local license is bound to another device.");
        }

        if (!string.Equals(license.Payload.InstallationId, deviceIdentity.InstallationId, StringComparison.Ordinal))
        {
            return LocalLicenseValidationResult.Blocked(LocalLicenseValidationStatus.InstallationMismatch, "The local license is bound to another installation.");
        }

        // The key name must match exactly, but the thumbprint ignores case, so "AB12" and "ab12"
        // count as equal.
        if (!string.Equals(license.Payload.DeviceKeyName, deviceIdentity.DeviceKeyName, StringComparison.Ordinal) ||
            !string.Equals(license.Payload.DeviceKeyThumbprint, deviceIdentity.DeviceKeyThumbprint, StringComparison.OrdinalIgnoreCase))
        {
            return LocalLicenseValidationResult.Blocked(LocalLicenseValidationStatus.DeviceKeyMismatch, "The local license is bound to another device key.");
        }

        if (!LocalLicenseVersionRange.Contains(license.Payload.LicensedVersionRange, installedVersion))
        {
            return LocalLicenseValidationResult.Blocked(
                LocalLicenseValidationStatus.VersionNotLicensed,
                "The installed version is outside the licensed version range.");
        }

        // Every timestamp is converted to UTC before comparing, so offsets do not matter. The
        // valid window is issued <= now < expires: with an expiry at 12:00 UTC, a check at exactly
        // 12:00 reports Expired.
        var normalizedNow = nowUtc.ToUniversalTime();
        if (normalizedNow < license.Payload.IssuedAtUtc.ToUniversalTime())
        {
            return LocalLicenseValidationResult.Blocked(LocalLicenseValidationStatus.NotYetValid, "The local license is not valid yet.");
        }

        if (normalizedNow >= license.Payload.ExpiresAtUtc.ToUniversalTime())
        {
            return LocalLicenseValidationResult.Blocked(LocalLicenseValidationStatus.Expired, "The local license has expired and must be refreshed before startup can continue.");
        }

        // RefreshDue is only reachable before expiry. If RefreshAfterUtc is at or after
        // ExpiresAtUtc, the Expired check above always wins.
        return normalizedNow >= license.Payload.RefreshAfterUtc.ToUniversalTime()
            ? LocalLicenseValidationResult.RefreshDue()
            : LocalLicenseValidationResult.Allowed();
    }

    /// <summary>
    /// Only the presence of non-blank strings and a payload is checked here; version numbers and
    /// timestamps are judged by the later steps.
    /// </summary>
    private static bool IsUsable(LocalLicenseDocument license)
    {
        return !string.IsNullOrWhiteSpace(license.SignatureAlgorithm) &&
               !string.IsNullOrWhiteSpace(license.SigningKeyId) &&
               !string.IsNullOrWhiteSpace(license.Signature) &&
               license.Payload is not null &&
               !string.IsNullOrWhiteSpace(license.Payload.LicenseId) &&
               !string.IsNullOrWhiteSpace(license.Payload.AccountId) &&
               !string.IsNullOrWhiteSpace(license.Payload.DeviceId) &&
               !string.IsNullOrWhiteSpace(license.Payload.InstallationId) &&
               !string.IsNullOrWhiteSpace(license.Payload.DeviceKeyName) &&
               !string.IsNullOrWhiteSpace(license.Payload.DeviceKeyThumbprint) &&
               !string.IsNullOrWhiteSpace(license.Payload.LicenseTier) &&
               !string.IsNullOrWhiteSpace(license.Payload.LicensedVersionRange);
    }
}
