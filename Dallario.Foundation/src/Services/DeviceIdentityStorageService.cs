/*
 * Stores one device identity record in a single file. Save checks the record, serializes it to
 * JSON, encrypts the UTF-8 bytes with the protect delegate, writes them to a uniquely named
 * temporary file and moves that file over the target. Load runs the same chain in reverse and
 * returns null for a missing, unreadable, undecryptable, unparsable or incomplete file. Every
 * entry point resolves the folder the same way. A non-blank per-call directory comes first, then
 * the constructor's directory, then ApplicationData\Dallario.
 */
using Dallario.Models;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dallario.Services;

/// <summary>
/// Owns the current-user protection, durable persistence, and disposable replacement of the
/// device identity record so raw protected bytes never leak outside the dedicated identity
/// boundary.
/// </summary>
public sealed class DeviceIdentityStorageService
{
    private const string IdentityFileName = "device-identity.bin";

    private readonly string? _settingsDirectory;
    /// <summary>
    /// Protect and unprotect must be inverse transforms, since Load feeds bytes written by Save
    /// through _unprotect.
    /// </summary>
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;

    public DeviceIdentityStorageService(
        string? settingsDirectory = null,
        Func<byte[], byte[]>? protect = null,
        Func<byte[], byte[]>? unprotect = null)
    {
        _settingsDirectory = settingsDirectory;
        // Without injected delegates, the data is encrypted with Windows DPAPI under the current
        // user, so another account cannot decrypt the file.
        _protect = protect ?? Protect;
        _unprotect = unprotect ?? Unprotect;
    }

    public DeviceIdentityRecord? Load(string? settingsDirectory = null)
    {
        var filePath = GetSettingsFilePath(ResolveRequestedSettingsDirectory(settingsDirectory));
        if (!File.Exists(filePath))
        {
            return null;
        }

        // The bare catch turns every read, decryption or JSON failure into "no identity", so
        // callers only ever see null here, never an exception.
        try
        {
            var protectedPayload = File.ReadAllBytes(filePath);
            var payload = _unprotect(protectedPayload);
            var json = Encoding.UTF8.GetString(payload);
            var record = JsonSerializer.Deserialize<DeviceIdentityRecord>(json, SerializerOptions);
            // A record that parses but fails IsUsable is discarded the same way as a corrupt file.
            return IsUsable(record) ? record : null;
        }
        catch
        {
            return null;
        }
    }

    public void Save(DeviceIdentityRecord record, string? settingsDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Save rejects exactly the records that Load would later throw away, so a saved record can
        // always be loaded back.
        if (!IsUsable(record))
        {
            throw new ArgumentException("A complete device identity record is required.", nameof(record));
        }

        var effectiveSettingsDirectory = ResolveRequestedSettingsDirectory(settingsDirectory);
        // Creating the directory is a no-op when it already exists, and it is needed before the
        // first write into a fresh profile.
        Directory.CreateDirectory(ResolveSettingsDirectory(effectiveSettingsDirectory));
        var json = JsonSerializer.Serialize(record, SerializerOptions);
        var payload = _protect(Encoding.UTF8.GetBytes(json));
        var filePath = GetSettingsFilePath(effectiveSettingsDirectory);
        // The GUID suffix gives each save its own temporary file, so the target is replaced only
        // after the whole payload has been written.
        var temporaryFilePath = $"{filePath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temporaryFilePath, payload);
        File.Move(temporaryFilePath, filePath, overwrite: true);
    }

    public void Clear(string? settingsDirectory = null)
    {
        var filePath = GetSettingsFilePath(ResolveRequestedSettingsDirectory(settingsDirectory));
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    /// <summary>
    /// Applying ResolveRequestedSettingsDirectory again to an already resolved directory is
    /// harmless, because a non-blank value passes through unchanged.
    /// </summary>
    internal string GetSettingsFilePath(string? settingsDirectory = null) =>
        Path.Combine(ResolveSettingsDirectory(ResolveRequestedSettingsDirectory(settingsDirectory)), IdentityFileName);

    /// <summary>
    /// All four identifiers must be non-blank, and the binding scope must be PerUser.
    /// </summary>
    private static bool IsUsable(DeviceIdentityRecord? record) =>
        record is not null &&
        !string.IsNullOrWhiteSpace(record.DeviceId) &&
        !string.IsNullOrWhiteSpace(record.InstallationId) &&
        !string.IsNullOrWhiteSpace(record.DeviceKeyName) &&
        !string.IsNullOrWhiteSpace(record.DeviceKeyThumbprint) &&
        record.BindingScope == DeviceLicenseBindingScope.PerUser;

    private static string ResolveSettingsDirectory(string? settingsDirectory)
    {
        if (!string.IsNullOrWhiteSpace(settingsDirectory))
        {
            return settingsDirectory;
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dallario");
    }

    /// <summary>
    /// A non-blank per-call directory wins over the constructor's. If both are blank,
    /// ResolveSettingsDirectory falls back to ApplicationData\Dallario.
    /// </summary>
    private string? ResolveRequestedSettingsDirectory(string? settingsDirectory)
    {
        return string.IsNullOrWhiteSpace(settingsDirectory)
            ? _settingsDirectory
            : settingsDirectory;
    }

    private static byte[] Protect(byte[] payload) =>
        ProtectedData.Protect(payload, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);

    private static byte[] Unprotect(byte[] payload) =>
        ProtectedData.Unprotect(payload, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);

    /// <summary>
    /// JsonStringEnumConverter writes enums such as BindingScope as their names rather than as
    /// numbers, and reads them back the same way.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };
}
