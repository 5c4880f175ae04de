/*
 * Saves, loads and deletes one encrypted sign-in session file. Each call chooses its directory
 * from its own argument, else the constructor's directory, else the default folder. The protect
 * and unprotect functions can be replaced and default to DPAPI for the current user. Save writes a
 * temporary file and moves it over the old one; Load reports any read, decrypt or parse failure as
 * no session.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Keeps the sign-in session as JSON encrypted for the current Windows user in one file, by default
/// under %APPDATA%\Dallario.
/// </summary>
public sealed class DesktopAuthSessionStorageService
{
    private const string SessionFileName = "desktop-auth-session.bin";
    private readonly string? _settingsDirectory;
    /// <summary>
    /// The protect and unprotect functions must be inverses: a file written with one protect
    /// function can be read only with the matching unprotect.
    /// </summary>
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
    };

    public DesktopAuthSessionStorageService(
        string? settingsDirectory = null,
        Func<byte[], byte[]>? protect = null,
        Func<byte[], byte[]>? unprotect = null)
    {
        _settingsDirectory = settingsDirectory;
        _protect = protect ?? Protect;
        _unprotect = unprotect ?? Unprotect;
    }

    public DesktopAuthSession? Load(string? settingsDirectory = null)
    {
        var resolvedDirectory = ResolveRequestedSettingsDirectory(settingsDirectory);
        var settingsPath = GetSettingsFilePath(resolvedDirectory);
        if (!File.Exists(settingsPath))
        {
            return null;
        }

        try
        {
            var encrypted = File.ReadAllBytes(settingsPath);
            // Decryption happens before UTF-8 decoding, because the file holds only the protected
            // bytes of the JSON text.
            var payload = Encoding.UTF8.GetString(_unprotect(encrypted));
            return JsonSerializer.Deserialize<DesktopAuthSession>(payload, SerializerOptions);
        }
        catch
        {
            return null;
        }
    }

    public void Save(DesktopAuthSession session, string? settingsDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(session);

        var resolvedDirectory = ResolveRequestedSettingsDirectory(settingsDirectory);
        var directory = ResolveSettingsDirectory(resolvedDirectory);
        // The directory is created only on Save; Load and Clear treat a missing directory as a
        // missing file.
        Directory.CreateDirectory(directory);

        var payload = JsonSerializer.Serialize(session, SerializerOptions);
        var encrypted = _protect(Encoding.UTF8.GetBytes(payload));
        var settingsPath = GetSettingsFilePath(resolvedDirectory);
        // A unique temporary name keeps concurrent saves apart, and the session file is replaced
        // only after the encrypted bytes are fully written.
        var tempPath = $"{settingsPath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(tempPath, encrypted);
        File.Move(tempPath, settingsPath, overwrite: true);
    }

    public void Clear(string? settingsDirectory = null)
    {
        var resolvedDirectory = ResolveRequestedSettingsDirectory(settingsDirectory);
        var settingsPath = GetSettingsFilePath(resolvedDirectory);
        if (File.Exists(settingsPath))
        {
            // Clearing when no file exists does nothing.
            File.Delete(settingsPath);
        }
    }

    internal string GetSettingsFilePath(string? settingsDirectory = null)
    {
        // Resolving again is harmless when Load or Save pass an already-resolved directory,
        // because a non-blank argument is returned unchanged.
        var directory = ResolveSettingsDirectory(ResolveRequestedSettingsDirectory(settingsDirectory));
        return Path.Combine(directory, SessionFileName);
    }

    private static string ResolveSettingsDirectory(string? settingsDirectory)
    {
        if (!string.IsNullOrWhiteSpace(settingsDirectory))
        {
            return settingsDirectory;
        }

        // The default is only used when neither the call nor the constructor gave a non-blank
        // directory.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "Dallario");
    }

    private string? ResolveRequestedSettingsDirectory(string? settingsDirectory)
    {
        if (!string.IsNullOrWhiteSpace(settingsDirectory))
        {
            return settingsDirectory;
        }

        return _settingsDirectory;
    }

    private static byte[] Protect(byte[] payload)
    {
        // No extra entropy is passed, so the bytes can be unprotected by any code running as the
        // same Windows user.
        return ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser);
    }

    private static byte[] Unprotect(byte[] payload)
    {
        return ProtectedData.Unprotect(payload, null, DataProtectionScope.CurrentUser);
    }
}
