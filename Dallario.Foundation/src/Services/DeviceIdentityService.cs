/*
 * Gives the app a lasting device identity: generated device and installation ids plus a named
 * signing key, whose public-key thumbprint is stored in the saved record. ResolveOrCreate loads
 * that record and checks it against the key store. If the key cannot be opened or its thumbprint
 * differs, it clears the record, deletes the key and builds a fresh identity. LoadExisting runs
 * the same check but never changes anything. CreateNew makes the key before saving the record and
 * deletes that key again if the save throws. Returned snapshots expose the public key as PEM.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

using Dallario.Models;

namespace Dallario.Services;

public sealed class DeviceIdentityService
{
    private const string DeviceIdPrefix = "dev";
    private const string InstallationIdPrefix = "inst";
    private const string DeviceKeyPrefix = "Dallario.DeviceLicense";

    private readonly DeviceIdentityStorageService _storageService;
    private readonly IDeviceLicenseKeyStore _keyStore;
    private readonly DeviceLicensingPolicy _policy;

    public DeviceIdentityService()
        : this(null, null, null)
    {
    }

    /// <summary>
    /// Public callers can replace storage and policy, but the key store here is always the
    /// CNG-backed one; only the internal constructor accepts another IDeviceLicenseKeyStore.
    /// </summary>
    public DeviceIdentityService(
        DeviceIdentityStorageService? storageService,
        DeviceLicensingPolicy? policy = null)
        : this(storageService, null, policy)
    {
    }

    internal DeviceIdentityService(
        DeviceIdentityStorageService? storageService = null,
        IDeviceLicenseKeyStore? keyStore = null,
        DeviceLicensingPolicy? policy = null)
    {
        _storageService = storageService ?? new DeviceIdentityStorageService();
        _keyStore = keyStore ?? new CngDeviceLicenseKeyStore();
        _policy = policy ?? DeviceLicensingPolicy.Default;
    }

    public DeviceIdentitySnapshot ResolveOrCreate(string? settingsDirectory = null, DateTimeOffset? nowUtc = null)
    {
        var existingRecord = _storageService.Load(settingsDirectory);
        if (existingRecord is not null
            && TryCreateSnapshot(existingRecord, out var existingSnapshot))
        {
            return existingSnapshot!;
        }

        // A record that exists but failed the check is removed together with its key before a new
        // identity is made, so a stale record is not loaded again on the next call.
        if (existingRecord is not null)
        {
            _storageService.Clear(settingsDirectory);
            _keyStore.TryDelete(existingRecord.DeviceKeyName);
        }

        return CreateNew(settingsDirectory, nowUtc);
    }

    /// <summary>
    /// Read-only counterpart of ResolveOrCreate: returns null both when nothing is stored and when
    /// the stored record fails the key check.
    /// </summary>
    public DeviceIdentitySnapshot? LoadExisting(string? settingsDirectory = null)
    {
        var record = _storageService.Load(settingsDirectory);
        return record is not null && TryCreateSnapshot(record, out var snapshot)
            ? snapshot
            : null;
    }

    private DeviceIdentitySnapshot CreateNew(string? settingsDirectory, DateTimeOffset? nowUtc)
    {
        // Only per-user binding is accepted; any other scope throws before a key is created or
        // anything is saved.
        if (_policy.BindingScope != DeviceLicenseBindingScope.PerUser)
        {
            throw new InvalidOperationException("Only per-user device licensing is supported in the current desktop baseline.");
        }

        // Callers may pass a fixed time; it is normalised to UTC so the stored creation time has a
        // zero offset.
        var createdAtUtc = (nowUtc ?? DateTimeOffset.UtcNow).ToUniversalTime();
        var deviceId = CreateIdentifier(DeviceIdPrefix);
        var installationId = CreateIdentifier(InstallationIdPrefix);
        // The key name is tied to the installation id, for example "Dallario.DeviceLicense.inst_"
        // followed by 32 hex digits, so each new identity gets its own key.
        var deviceKeyName = CreateDeviceKeyName(installationId);
        var keyMaterial = _keyStore.Create(deviceKeyName);
        var deviceKeyThumbprint = DeviceLicenseKeyFormatter.CreateThumbprint(keyMaterial.PublicKeySubjectPublicKeyInfo);

        var record = new DeviceIdentityRecord(
            deviceId,
            installationId,
            deviceKeyName,
            deviceKeyThumbprint,
            createdAtUtc,
            _policy.BindingScope);

        // The key already exists at this point, so a failed save deletes it and rethrows to avoid
        // leaving a key that no record refers to.
        try
        {
            _storageService.Save(record, settingsDirectory);
        }
        catch
        {
            _keyStore.TryDelete(deviceKeyName);
            throw;
        }

        return CreateSnapshot(record, keyMaterial);
    }

    /// <summary>
    /// A record is usable only if its key opens and the key's current thumbprint matches the stored
    /// one, ignoring case. Cryptographic and key-not-found failures count as a mismatch, while any
    /// other exception propagates to the caller.
    /// </summary>
    private bool TryCreateSnapshot(DeviceIdentityRecord record, out DeviceIdentitySnapshot? snapshot)
    {
        snapshot = null;

        try
        {
            var keyMaterial = _keyStore.Open(record.DeviceKeyName);
            if (!string.Equals(
                DeviceLicenseKeyFormatter.CreateThumbprint(keyMaterial.PublicKeySubjectPublicKeyInfo),
                record.DeviceKeyThumbprint,
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            snapshot = CreateSnapshot(record, keyMaterial);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (System.Collections.Generic.KeyNotFoundException)
        {
            return false;
        }
    }

    private static DeviceIdentitySnapshot CreateSnapshot(DeviceIdentityRecord record, DeviceLicenseKeyMaterial keyMaterial)
    {
        return new DeviceIdentitySnapshot(
            record.DeviceId,
            record.InstallationId,
            record.DeviceKeyName,
            record.DeviceKeyThumbprint,
            DeviceLicenseKeyFormatter.CreatePublicKeyPem(keyMaterial.PublicKeySubjectPublicKeyInfo),
            record.CreatedAtUtc,
            record.BindingScope);
    }

    /// <summary>
    /// The "N" GUID format gives 32 hex digits with no hyphens, so ids look like "dev_" or "inst_"
    /// followed by those digits.
    /// </summary>
    private static string CreateIdentifier(string prefix)
    {
        return string.Create(CultureInfo.InvariantCulture, $"{prefix}_{Guid.NewGuid():N}");
    }

    private static string CreateDeviceKeyName(string installationId)
    {
        return string.Create(CultureInfo.InvariantCulture, $"{DeviceKeyPrefix}.{installationId}");
    }
}
