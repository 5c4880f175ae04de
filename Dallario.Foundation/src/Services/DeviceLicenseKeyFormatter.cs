/*
 * Derives two printable forms from DER SubjectPublicKeyInfo bytes: a 64-character lowercase hex
 * SHA-256 thumbprint used to match stored records, and a PEM "PUBLIC KEY" block.
 */
using System;
using System.Security.Cryptography;

namespace Dallario.Services;

internal static class DeviceLicenseKeyFormatter
{
    public static string CreateThumbprint(byte[] publicKeySubjectPublicKeyInfo)
    {
        ArgumentNullException.ThrowIfNull(publicKeySubjectPublicKeyInfo);

        return Convert.ToHexString(SHA256.HashData(publicKeySubjectPublicKeyInfo)).ToLowerInvariant();
    }

    public static string CreatePublicKeyPem(byte[] publicKeySubjectPublicKeyInfo)
    {
        ArgumentNullException.ThrowIfNull(publicKeySubjectPublicKeyInfo);

        return PemEncoding.WriteString("PUBLIC KEY", publicKeySubjectPublicKeyInfo);
    }
}
