/*
 * Records mapped to a local license JSON layout, whose snake_case property names are set through
 * JsonPropertyName.
 */
namespace Dallario.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Has the same four fields and JSON names as LocalLicenseDocument, but no signature property.
/// </summary>
public sealed record LocalLicenseSignedContent(
    [property: JsonPropertyName("format_version")] int FormatVersion,
    [property: JsonPropertyName("signature_algorithm")] string SignatureAlgorithm,
    [property: JsonPropertyName("signing_key_id")] string SigningKeyId,
    [property: JsonPropertyName("payload")] LocalLicensePayload Payload);

/// <summary>
/// Adds a signature string to the four fields it shares with LocalLicenseSignedContent, keeping the
/// same JSON names.
/// </summary>
public sealed record LocalLicenseDocument(
    [property: JsonPropertyName("format_version")] int FormatVersion,
    [property: JsonPropertyName("signature_algorithm")] string SignatureAlgorithm,
    [property: JsonPropertyName("signing_key_id")] string SigningKeyId,
    [property: JsonPropertyName("payload")] LocalLicensePayload Payload,
    [property: JsonPropertyName("signature")] string Signature);
