/*
 * Immutable request and response records for desktop authentication and device activation, where
 * each response value reappears in a later request: AuthAttemptId goes into the exchange,
 * DesktopSessionToken into the proof request, and ActivationProof into device activation.
 */
namespace Dallario.Models;

public sealed record DesktopAuthPrepareRequest(
    string State,
    string LocalCallbackUrl,
    string HostName,
    string ScopeToken);

public sealed record DesktopAuthPrepareResponse(
    string AuthAttemptId,
    string BrowserUrl,
    DateTimeOffset ExpiresAtUtc);

public sealed record DesktopAuthExchangeRequest(
    string AuthAttemptId,
    string State,
    string CallbackCode);

public sealed record DesktopAuthExchangeResponse(
    string DesktopSessionToken,
    string ClerkUserId,
    string AccountLabel,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);

public sealed record DesktopAuthActivationProofRequest(
    string DesktopSessionToken);

public sealed record DesktopAuthActivationProofResponse(
    string ActivationProof,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// RequestedLicenseTier defaults to null, so callers may omit it, while every other member must be
/// passed positionally.
/// </summary>
public sealed record DeviceLicenseActivationRequest(
    string ActivationProof,
    string DeviceId,
    string InstallationId,
    string DeviceKeyName,
    string DeviceKeyThumbprint,
    string DevicePublicKeyPem,
    string InstalledVersion,
    string? RequestedLicenseTier = null);
