using System.Text.Json.Serialization;

namespace Dallario.Models;

/// <summary>
/// Defines LocalLicense payload.
/// </summary>
public sealed record LocalLicensePayload(
    [property: JsonPropertyName("license_id")] string LicenseId,
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("installation_id")] string InstallationId,
    [property: JsonPropertyName("device_key_name")] string DeviceKeyName,
    [property: JsonPropertyName("device_key_thumbprint")] string DeviceKeyThumbprint,
    [property: JsonPropertyName("license_tier")] string LicenseTier,
    [property: JsonPropertyName("licensed_version_range")] string LicensedVersionRange,
    [property: JsonPropertyName("feature_policy")] IReadOnlyList<string> FeaturePolicy,
    [property: JsonPropertyName("issued_at")] DateTimeOffset IssuedAtUtc,
    [property: JsonPropertyName("refresh_after")] DateTimeOffset RefreshAfterUtc,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAtUtc,
    [property: JsonPropertyName("policy_version")] int PolicyVersion);
