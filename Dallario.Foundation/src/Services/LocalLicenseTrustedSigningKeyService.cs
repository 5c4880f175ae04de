/*
 * Builds the trusted signing-key map for license validation from two environment variables: a key
 * id and a PEM-encoded ECDSA public key. The PEM is imported and re-exported as
 * SubjectPublicKeyInfo bytes, and the result holds one entry keyed by the trimmed id. It is empty
 * when either value is blank or the key cannot be imported.
 */
using System.Security.Cryptography;
using System.IO;

namespace Dallario.Services;

public sealed class LocalLicenseTrustedSigningKeyService
{
    public const string SigningKeyIdEnvironmentVariable = "DALLARIO_LICENSE_TRUSTED_SIGNING_KEY_ID";
    public const string SigningPublicKeyPemEnvironmentVariable = "DALLARIO_LICENSE_TRUSTED_SIGNING_PUBLIC_KEY_PEM";

    private readonly Func<string, string?> _getEnvironmentVariable;

    public LocalLicenseTrustedSigningKeyService(Func<string, string?>? getEnvironmentVariable = null)
    {
        // The lookup can be injected so callers can supply values without touching the process
        // environment.
        _getEnvironmentVariable = getEnvironmentVariable ?? Environment.GetEnvironmentVariable;
    }

    public IReadOnlyDictionary<string, byte[]> LoadFromEnvironment()
    {
        var keyId = _getEnvironmentVariable(SigningKeyIdEnvironmentVariable)?.Trim();
        var pem = NormalizePem(_getEnvironmentVariable(SigningPublicKeyPemEnvironmentVariable));
        if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(pem))
        {
            return new Dictionary<string, byte[]>();
        }

        try
        {
            using var ecDsa = ECDsa.Create();
            // A PEM with no key, or one that ECDsa cannot read, throws ArgumentException or
            // CryptographicException; both are caught below, so a bad key yields no trusted keys
            // rather than an exception.
            ecDsa.ImportFromPem(pem);
            var exportedKey = ecDsa.ExportSubjectPublicKeyInfo();
            return new Dictionary<string, byte[]>
            {
                [keyId] = exportedKey
            };
        }
        catch (ArgumentException)
        {
            return new Dictionary<string, byte[]>();
        }
        catch (CryptographicException)
        {
            return new Dictionary<string, byte[]>();
        }
    }

    private static string? NormalizePem(string? value)
    {
        // Literal backslash-n pairs become real newlines, so a PEM stored on a single line, such
        // as "-----BEGIN PUBLIC KEY-----\nMFk...\n-----END PUBLIC KEY-----", still imports.
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Replace("\\n", "\n", StringComparison.Ordinal).Trim();
    }
}
