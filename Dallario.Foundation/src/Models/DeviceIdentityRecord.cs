/*
 * Immutable device identity: IDs, key name and thumbprint, creation time and license binding
 * scope.
 */
namespace Dallario.Models;

public sealed record DeviceIdentityRecord(
    string DeviceId,
    string InstallationId,
    string DeviceKeyName,
    string DeviceKeyThumbprint,
    DateTimeOffset CreatedAtUtc,
    DeviceLicenseBindingScope BindingScope);
