/*
 * Writes licence files into a per-instance temporary folder and runs the full check in
 * CheckStoredLicense on them. Each of three bad cases must deny startup with its own status. The
 * fixed device snapshot supplies the ids that the signed payload is bound to, so in the last case
 * the signing key is the only thing that fails validation.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Licensing;

public sealed class LocalLicenseCheckTests : IDisposable
{
    /// <summary>
    /// Unlike the settings tests, this folder is not created up front, because the first case needs
    /// it to be absent.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "dallario-license-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// One static snapshot feeds both the payload and the validation call, so the device binding
    /// always matches.
    /// </summary>
    private static readonly DeviceIdentitySnapshot Device = new(
        "dev_0123456789abcdef0123456789abcdef",
        "inst_0123456789abcdef0123456789abcdef",
        "Dallario.DeviceLicense.inst_0123456789abcdef0123456789abcdef",
        new string('a', 64),
        "-----BEGIN PUBLIC KEY-----",
        DateTimeOffset.UtcNow,
        DeviceLicenseBindingScope.PerUser);

    public void Dispose()
    {
        // The folder may never have been created, so Dispose checks that it exists before deleting
        // it.
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    /// <summary>
    /// Loads the stored licence, resolves the trust bundle and validates, as the Capture host's
    /// licence workflow does before a capture.
    /// </summary>
    private DesktopLicenseStateSnapshot CheckStoredLicense()
    {
        var license = new LocalLicenseStorageService(_directory).Load();
        var trustedKeys = new LocalLicenseTrustBundleService(new DallarioChannelService(DallarioReleaseChannel.Dev)).ResolveTrustedSigningKeys();
        var validation = new LocalLicenseValidationService(trustedKeys).Validate(license, Device, new Version(1, 0, 0), DateTimeOffset.UtcNow);
        return new DesktopLicenseStatePresentationService().CreateFromValidationResult(validation, license);
    }

    [Fact]
    public void Stored_licenses_that_are_missing_malformed_or_untrusted_block_capture()
    {
        var missing = CheckStoredLicense();
        Assert.Equal(DesktopLicenseStatus.LicenseMissing, missing.Status);
        Assert.False(missing.AllowsStartup);

        Directory.CreateDirectory(_directory);
        // The file holds two header fields but no payload or signature, which is reported as
        // MalformedLicense.
        File.WriteAllText(Path.Combine(_directory, "local-license.json"), "{\"format_version\":1,\"signature_algorithm\":\"ES256\"}");
        var malformed = CheckStoredLicense();
        Assert.Equal(DesktopLicenseStatus.MalformedLicense, malformed.Status);
        Assert.False(malformed.AllowsStartup);

        // A well-formed licence for this device, signed by a key that no trust bundle holds.
        using var untrustedKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The payload targets this device and a version range that includes 1.0.0. It started a
        // day ago and its later dates are all in the future, so it passes every check except the
        // key.
        var payload = new LocalLicensePayload(
            "lic_1", "acct_1", Device.DeviceId, Device.InstallationId, Device.DeviceKeyName, Device.DeviceKeyThumbprint,
            "pro", ">=1.0 <2", ["capture"], DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(20),
            DateTimeOffset.UtcNow.AddDays(30), 1);
        // The header and payload are signed in the fixed-length r-then-s form that ES256 uses,
        // over the same JSON content the document carries.
        var signature = untrustedKey.SignData(
            JsonSerializer.SerializeToUtf8Bytes(new LocalLicenseSignedContent(1, "ES256", "untrusted-key", payload)),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var signed = new LocalLicenseDocument(1, "ES256", "untrusted-key", payload, Convert.ToBase64String(signature));
        new LocalLicenseStorageService(_directory).Save(signed);

        // The license id survives Save and Load, and the folder ends up holding only one file.
        Assert.Equal(signed.Payload.LicenseId, new LocalLicenseStorageService(_directory).Load()?.Payload.LicenseId);
        Assert.Single(Directory.GetFiles(_directory));
        var untrusted = CheckStoredLicense();
        Assert.Equal(DesktopLicenseStatus.UntrustedSigningKey, untrusted.Status);
        Assert.False(untrusted.AllowsStartup);
    }
}
