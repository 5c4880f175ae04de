using System.IO;
using System.Text.Json;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Keeps the signed local license as plain JSON in one file, by default under %APPDATA%\Dallario.
/// The signature protects the content, so the file is not encrypted.
/// </summary>
public sealed class LocalLicenseStorageService
{
    private const string LicenseFileName = "local-license.json";
    private readonly string? _settingsDirectory;

    public LocalLicenseStorageService(string? settingsDirectory = null)
    {
        _settingsDirectory = settingsDirectory;
    }

    /// <summary>
    /// A missing, unreadable or malformed file yields null, which validation reports as a missing
    /// license.
    /// </summary>
    public LocalLicenseDocument? Load()
    {
        var licensePath = GetLicenseFilePath();
        if (!File.Exists(licensePath))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<LocalLicenseDocument>(File.ReadAllText(licensePath));
        }
        catch
        {
            return null;
        }
    }

    public void Save(LocalLicenseDocument license)
    {
        ArgumentNullException.ThrowIfNull(license);

        // Staged beside the target and moved over it, so a crash mid-write never leaves a
        // truncated license file.
        AtomicLocalExportPublishService.WriteFile(
            GetLicenseFilePath(),
            tempPath => File.WriteAllText(tempPath, JsonSerializer.Serialize(license)));
    }

    private string GetLicenseFilePath()
    {
        var directory = string.IsNullOrWhiteSpace(_settingsDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dallario")
            : _settingsDirectory;
        return Path.Combine(directory, LicenseFileName);
    }
}
