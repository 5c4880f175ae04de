using System.Security.Cryptography;
using System.Text.Json;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Verifies the ES256 signature of a local license: ECDSA P-256 with SHA-256 over the UTF-8 JSON of
/// the signed content, the signature being the 64-byte r||s pair in base64url or base64.
/// </summary>
internal static class LocalLicenseSignatureService
{
    /// <summary>
    /// Never throws: a key or signature that cannot be read counts as an invalid signature.
    /// </summary>
    public static bool Verify(LocalLicenseDocument license, byte[] publicKeySubjectPublicKeyInfo)
    {
        try
        {
            var signedContent = JsonSerializer.SerializeToUtf8Bytes(new LocalLicenseSignedContent(
                license.FormatVersion,
                license.SignatureAlgorithm,
                license.SigningKeyId,
                license.Payload));
            var signature = DecodeSignature(license.Signature);

            using var ecDsa = ECDsa.Create();
            ecDsa.ImportSubjectPublicKeyInfo(publicKeySubjectPublicKeyInfo, out _);
            return ecDsa.VerifyData(
                signedContent,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch
        {
            return false;
        }
    }

    private static byte[] DecodeSignature(string signature)
    {
        // base64url uses '-' and '_' and drops the padding; both forms are turned into base64.
        var base64 = signature.Trim().Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
