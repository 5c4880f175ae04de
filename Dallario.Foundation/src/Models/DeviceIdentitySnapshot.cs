/*
 * Holds the same fields as the identity record, plus the public key as PEM text.
 */
namespace Dallario.Models;

public sealed record DeviceIdentitySnapshot(
    string DeviceId,
    string InstallationId,
    string DeviceKeyName,
    string DeviceKeyThumbprint,
    string PublicKeyPem,
    DateTimeOffset CreatedAtUtc,
    DeviceLicenseBindingScope BindingScope);
