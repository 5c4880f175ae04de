/*
 * Keeps ECDSA P-256 signing keys by name in the Microsoft Software Key Storage Provider through
 * CNG and hands back only each key's public SubjectPublicKeyInfo. Create replaces any key with the
 * same name, Open reads an existing key, and TryDelete removes one without reporting failure. The
 * export policy is None, so only the public part ever leaves the store.
 */
using System;
using System.Security.Cryptography;

namespace Dallario.Services;

internal sealed record DeviceLicenseKeyMaterial(string KeyName, byte[] PublicKeySubjectPublicKeyInfo);

internal interface IDeviceLicenseKeyStore
{
    DeviceLicenseKeyMaterial Create(string keyName);

    DeviceLicenseKeyMaterial Open(string keyName);

    void TryDelete(string keyName);
}

internal sealed class CngDeviceLicenseKeyStore : IDeviceLicenseKeyStore
{
    /// <summary>
    /// All three operations use this one provider, so a key created here is the one that Open and
    /// TryDelete find.
    /// </summary>
    private static readonly CngProvider Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;

    public DeviceLicenseKeyMaterial Create(string keyName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyName);

        // Any key already using this name is removed first, so Create replaces it rather than
        // colliding with it.
        TryDelete(keyName);

        var creationParameters = new CngKeyCreationParameters
        {
            Provider = Provider,
            KeyCreationOptions = CngKeyCreationOptions.None,
            KeyUsage = CngKeyUsages.Signing,
            ExportPolicy = CngExportPolicies.None,
        };

        using var cngKey = CngKey.Create(CngAlgorithm.ECDsaP256, keyName, creationParameters);
        return ExportPublicMaterial(keyName, cngKey);
    }

    public DeviceLicenseKeyMaterial Open(string keyName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyName);

        // A missing key surfaces as a CryptographicException, which DeviceIdentityService treats
        // as an invalid record.
        using var cngKey = CngKey.Open(keyName, Provider, CngKeyOpenOptions.None);
        return ExportPublicMaterial(keyName, cngKey);
    }

    /// <summary>
    /// Blank names and missing keys return quietly, and CryptographicException is swallowed; other
    /// exception types still propagate.
    /// </summary>
    public void TryDelete(string keyName)
    {
        if (string.IsNullOrWhiteSpace(keyName))
        {
            return;
        }

        try
        {
            if (!CngKey.Exists(keyName, Provider, CngKeyOpenOptions.None))
            {
                return;
            }

            using var cngKey = CngKey.Open(keyName, Provider, CngKeyOpenOptions.None);
            cngKey.Delete();
        }
        catch (CryptographicException)
        {
        }
    }

    private static DeviceLicenseKeyMaterial ExportPublicMaterial(string keyName, CngKey key)
    {
        using var ecdsa = new ECDsaCng(key)
        {
            HashAlgorithm = CngAlgorithm.Sha256,
        };

        return new DeviceLicenseKeyMaterial(keyName, ecdsa.ExportSubjectPublicKeyInfo());
    }
}
