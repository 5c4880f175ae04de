/*
 * Turns local-license validation results, policy decisions and launch status tokens into
 * DesktopLicenseStateSnapshot values that carry a status, a user-facing message, whether startup
 * is allowed and whether a refresh is due. Validation results go through MapValidationStatus and
 * CreateValidationMessage, and blocked results fall back to CreateDefaultMessage when they carry
 * no text of their own. CreateStatusToken and CreateFromLaunchStatus form a round trip, so a
 * status written as a short lowercase token can be read back without its message or flags. Only
 * CreateFromValidationResult and CreateFromLaunchStatus can produce a snapshot that allows
 * startup; every other factory sets both flags to false.
 */
using System;
using System.Globalization;

using Dallario.Models;

namespace Dallario.Services;

public sealed class DesktopLicenseStatePresentationService
{
    /// <summary>
    /// Placeholder state for before any check has run: status Unknown, startup not allowed and no
    /// refresh flagged.
    /// </summary>
    public DesktopLicenseStateSnapshot CreateUnknown()
    {
        return new DesktopLicenseStateSnapshot(
            DesktopLicenseStatus.Unknown,
            "License: checking local license.",
            AllowsStartup: false,
            IsRefreshDue: false);
    }

    /// <summary>
    /// The license document is optional, and so is its payload; when either is null, tier and
    /// expiry stay null and the message falls back to the words "local" and "the licensed expiry".
    /// </summary>
    public DesktopLicenseStateSnapshot CreateFromValidationResult(
        LocalLicenseValidationResult validationResult,
        LocalLicenseDocument? license = null)
    {
        ArgumentNullException.ThrowIfNull(validationResult);

        // The status is mapped for display, but the startup and refresh flags below are copied
        // straight from the validation result rather than derived from the mapped status.
        var status = MapValidationStatus(validationResult.Status);
        var tier = license?.Payload?.LicenseTier;
        var expiresAtUtc = license?.Payload?.ExpiresAtUtc;

        return new DesktopLicenseStateSnapshot(
            status,
            CreateValidationMessage(validationResult, tier, expiresAtUtc),
            validationResult.IsStartAllowed,
            validationResult.IsRefreshDue,
            tier,
            expiresAtUtc);
    }

    public DesktopLicenseStateSnapshot CreatePolicyDecision(DesktopLicenseStatus status, string? message = null)
    {
        // This factory always sets AllowsStartup to false, so an allowing status here would
        // produce a snapshot that contradicts itself; such states must come from a real validation
        // result.
        if (status is DesktopLicenseStatus.Allowed or DesktopLicenseStatus.RefreshDue)
        {
            throw new ArgumentException("Use CreateFromValidationResult for allowed local-license states.", nameof(status));
        }

        // A null, empty or whitespace-only message counts as missing and is replaced by the fixed
        // text for the status.
        return new DesktopLicenseStateSnapshot(
            status,
            string.IsNullOrWhiteSpace(message) ? CreateDefaultMessage(status) : message,
            AllowsStartup: false,
            IsRefreshDue: false);
    }

    /// <summary>
    /// Requires real text: a null, empty or whitespace message throws instead of falling back to a
    /// default.
    /// </summary>
    public DesktopLicenseStateSnapshot CreateFailed(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        return new DesktopLicenseStateSnapshot(
            DesktopLicenseStatus.ValidationFailed,
            message,
            AllowsStartup: false,
            IsRefreshDue: false);
    }

    /// <summary>
    /// The token carries only the status, so both flags are rebuilt from it; a null or unrecognised
    /// token gives Unknown with startup not allowed.
    /// </summary>
    public DesktopLicenseStateSnapshot CreateFromLaunchStatus(string? statusToken, string? message)
    {
        var status = ParseStatusToken(statusToken);
        // Example: "Refresh-Due" is lowercased to "refresh-due", parses to RefreshDue, and yields
        // startAllowed true and IsRefreshDue true.
        var startAllowed = status is DesktopLicenseStatus.Allowed or DesktopLicenseStatus.RefreshDue;

        return new DesktopLicenseStateSnapshot(
            status,
            string.IsNullOrWhiteSpace(message) ? CreateDefaultMessage(status) : message,
            startAllowed,
            IsRefreshDue: status == DesktopLicenseStatus.RefreshDue);
    }

    /// <summary>
    /// Every token here must match a case in ParseStatusToken or the status will not survive the
    /// round trip. Unknown and any unlisted value both become "unknown", which parses back to
    /// Unknown.
    /// </summary>
    public string CreateStatusToken(DesktopLicenseStatus status)
    {
        return status switch
        {
            DesktopLicenseStatus.Allowed => "allowed",
            DesktopLicenseStatus.RefreshDue => "refresh-due",
            DesktopLicenseStatus.LicenseMissing => "license-missing",
            DesktopLicenseStatus.MalformedLicense => "malformed",
            DesktopLicenseStatus.UnsupportedSignatureAlgorithm => "unsupported-signature-algorithm",
            DesktopLicenseStatus.UnsupportedFormatVersion => "unsupported-format-version",
            DesktopLicenseStatus.UnsupportedPolicyVersion => "unsupported-policy-version",
            DesktopLicenseStatus.UntrustedSigningKey => "untrusted-signing-key",
            DesktopLicenseStatus.SignatureInvalid => "signature-invalid",
            DesktopLicenseStatus.DeviceMismatch => "device-mismatch",
            DesktopLicenseStatus.InstallationMismatch => "installation-mismatch",
            DesktopLicenseStatus.DeviceKeyMismatch => "device-key-mismatch",
            DesktopLicenseStatus.VersionNotLicensed => "version-not-licensed",
            DesktopLicenseStatus.NotYetValid => "not-yet-valid",
            DesktopLicenseStatus.Expired => "expired",
            DesktopLicenseStatus.Revoked => "revoked",
            DesktopLicenseStatus.ActivationDenied => "activation-denied",
            DesktopLicenseStatus.RefreshDenied => "refresh-denied",
            DesktopLicenseStatus.UpgradeDenied => "upgrade-denied",
            DesktopLicenseStatus.ValidationFailed => "validation-failed",
            _ => "unknown",
        };
    }

    private static DesktopLicenseStatus ParseStatusToken(string? statusToken)
    {
        // Lowercasing with the invariant culture makes matching case-insensitive regardless of the
        // user's locale; a null token stays null and falls to the discard case.
        return statusToken?.ToLowerInvariant() switch
        {
            "allowed" => DesktopLicenseStatus.Allowed,
            "refresh-due" => DesktopLicenseStatus.RefreshDue,
            "license-missing" => DesktopLicenseStatus.LicenseMissing,
            "malformed" => DesktopLicenseStatus.MalformedLicense,
            "unsupported-signature-algorithm" => DesktopLicenseStatus.UnsupportedSignatureAlgorithm,
            "unsupported-format-version" => DesktopLicenseStatus.UnsupportedFormatVersion,
            "unsupported-policy-version" => DesktopLicenseStatus.UnsupportedPolicyVersion,
            "untrusted-signing-key" => DesktopLicenseStatus.UntrustedSigningKey,
            "signature-invalid" => DesktopLicenseStatus.SignatureInvalid,
            "device-mismatch" => DesktopLicenseStatus.DeviceMismatch,
            "installation-mismatch" => DesktopLicenseStatus.InstallationMismatch,
            "device-key-mismatch" => DesktopLicenseStatus.DeviceKeyMismatch,
            "version-not-licensed" => DesktopLicenseStatus.VersionNotLicensed,
            "not-yet-valid" => DesktopLicenseStatus.NotYetValid,
            "expired" => DesktopLicenseStatus.Expired,
            "revoked" => DesktopLicenseStatus.Revoked,
            "activation-denied" => DesktopLicenseStatus.ActivationDenied,
            "refresh-denied" => DesktopLicenseStatus.RefreshDenied,
            "upgrade-denied" => DesktopLicenseStatus.UpgradeDenied,
            "validation-failed" => DesktopLicenseStatus.ValidationFailed,
            _ => DesktopLicenseStatus.Unknown,
        };
    }

    /// <summary>
    /// Covers only statuses that local validation reports. Revoked, the three policy denials and
    /// ValidationFailed never come out of this mapping; they reach snapshots through
    /// CreatePolicyDecision, CreateFailed or a launch token. Any unlisted validation status maps to
    /// Unknown.
    /// </summary>
    private static DesktopLicenseStatus MapValidationStatus(LocalLicenseValidationStatus status)
    {
        return status switch
        {
            LocalLicenseValidationStatus.StartAllowed => DesktopLicenseStatus.Allowed,
            LocalLicenseValidationStatus.RefreshDue => DesktopLicenseStatus.RefreshDue,
            LocalLicenseValidationStatus.LicenseMissing => DesktopLicenseStatus.LicenseMissing,
            LocalLicenseValidationStatus.MalformedLicense => DesktopLicenseStatus.MalformedLicense,
            LocalLicenseValidationStatus.UnsupportedSignatureAlgorithm => DesktopLicenseStatus.UnsupportedSignatureAlgorithm,
            LocalLicenseValidationStatus.UnsupportedFormatVersion => DesktopLicenseStatus.UnsupportedFormatVersion,
            LocalLicenseValidationStatus.UnsupportedPolicyVersion => DesktopLicenseStatus.UnsupportedPolicyVersion,
            LocalLicenseValidationStatus.UntrustedSigningKey => DesktopLicenseStatus.UntrustedSigningKey,
            LocalLicenseValidationStatus.SignatureInvalid => DesktopLicenseStatus.SignatureInvalid,
            LocalLicenseValidationStatus.DeviceMismatch => DesktopLicenseStatus.DeviceMismatch,
            LocalLicenseValidationStatus.InstallationMismatch => DesktopLicenseStatus.InstallationMismatch,
            LocalLicenseValidationStatus.DeviceKeyMismatch => DesktopLicenseStatus.DeviceKeyMismatch,
            LocalLicenseValidationStatus.VersionNotLicensed => DesktopLicenseStatus.VersionNotLicensed,
            LocalLicenseValidationStatus.NotYetValid => DesktopLicenseStatus.NotYetValid,
            LocalLicenseValidationStatus.Expired => DesktopLicenseStatus.Expired,
            _ => DesktopLicenseStatus.Unknown,
        };
    }

    private static string CreateValidationMessage(
        LocalLicenseValidationResult validationResult,
        string? tier,
        DateTimeOffset? expiresAtUtc)
    {
        // The status decides whether access is described as valid, but the wording between "valid
        // until" and "refresh due before" follows the IsRefreshDue flag.
        if (validationResult.Status is LocalLicenseValidationStatus.StartAllowed or LocalLicenseValidationStatus.RefreshDue)
        {
            var tierText = string.IsNullOrWhiteSpace(tier) ? "local" : tier;
            // The stored UTC expiry is shown in local time using the current culture's general
            // short date and time pattern.
            var expiryText = expiresAtUtc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                ?? "the licensed expiry";

            // Example: with no tier, no expiry and no refresh due, the text is "License: local
            // access valid until the licensed expiry."
            return validationResult.IsRefreshDue
                ? $"License: {tierText} access valid, refresh due before {expiryText}."
                : $"License: {tierText} access valid until {expiryText}.";
        }

        // A blocked result with its own message gets the "License blocked: " prefix added here;
        // without one, the fixed text for the mapped status is used, which for an unmapped status
        // is "License: status unavailable."
        return string.IsNullOrWhiteSpace(validationResult.Message)
            ? CreateDefaultMessage(MapValidationStatus(validationResult.Status))
            : "License blocked: " + validationResult.Message;
    }

    /// <summary>
    /// One fixed sentence per status. The allowing states start with "License:", the blocking ones
    /// with "License blocked:", and anything unlisted, including Unknown, gets the generic
    /// unavailable text.
    /// </summary>
    private static string CreateDefaultMessage(DesktopLicenseStatus status)
    {
        return status switch
        {
            DesktopLicenseStatus.Allowed => "License: local access is valid.",
            DesktopLicenseStatus.RefreshDue => "License: local access is valid, but refresh is due.",
            DesktopLicenseStatus.LicenseMissing => "License blocked: no local license is available.",
            DesktopLicenseStatus.MalformedLicense => "License blocked: the local license is malformed.",
            DesktopLicenseStatus.UnsupportedSignatureAlgorithm => "License blocked: the local license signature algorithm is unsupported.",
            DesktopLicenseStatus.UnsupportedFormatVersion => "License blocked: the local license format is unsupported.",
            DesktopLicenseStatus.UnsupportedPolicyVersion => "License blocked: the local license policy version is unsupported.",
            DesktopLicenseStatus.UntrustedSigningKey => "License blocked: the local license signing key is not trusted.",
            DesktopLicenseStatus.SignatureInvalid => "License blocked: the local license signature is invalid.",
            DesktopLicenseStatus.DeviceMismatch => "License blocked: the local license belongs to another device.",
            DesktopLicenseStatus.InstallationMismatch => "License blocked: the local license belongs to another installation.",
            DesktopLicenseStatus.DeviceKeyMismatch => "License blocked: the local license belongs to another device key.",
            DesktopLicenseStatus.VersionNotLicensed => "License blocked: this app version is outside the licensed range.",
            DesktopLicenseStatus.NotYetValid => "License blocked: the local license is not valid yet.",
            DesktopLicenseStatus.Expired => "License blocked: the local license has expired.",
            DesktopLicenseStatus.Revoked => "License blocked: this device license was revoked.",
            DesktopLicenseStatus.ActivationDenied => "License blocked: device activation was denied by policy.",
            DesktopLicenseStatus.RefreshDenied => "License blocked: license refresh was denied by policy.",
            DesktopLicenseStatus.UpgradeDenied => "License blocked: this app version upgrade was denied by policy.",
            DesktopLicenseStatus.ValidationFailed => "License blocked: local-license validation failed.",
            _ => "License: status unavailable.",
        };
    }
}
