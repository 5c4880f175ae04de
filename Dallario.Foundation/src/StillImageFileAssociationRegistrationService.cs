/*
 * Writes per-user registry entries that offer the editor executable as a handler for the
 * still-image types selected in the preferences, and removes them for types left out.
 * ApplyRegistration checks the executable and maps the normalized ids to catalog definitions. It
 * then writes the application registration before the per-type ProgIDs and OpenWithProgids values.
 * All keys live under HKEY_CURRENT_USER, at paths taken from the options record. Both write passes
 * walk the whole selectable catalog, so a later call with fewer types removes the earlier entries.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Dallario;

public sealed class StillImageFileAssociationRegistrationService
{
    private readonly StillImageFileAssociationRegistrationOptions _options;
    /// <summary>
    /// Defaults to Process.Start; it is used only by OpenDefaultAppsSettings.
    /// </summary>
    private readonly Func<ProcessStartInfo, Process?> _processStarter;

    public StillImageFileAssociationRegistrationService(
        StillImageFileAssociationRegistrationOptions? options = null,
        Func<ProcessStartInfo, Process?>? processStarter = null)
    {
        _options = options ?? StillImageFileAssociationRegistrationOptions.CreateDefault();
        _processStarter = processStarter ?? Process.Start;
    }

    /// <summary>
    /// Example: with the default name "Dallario" this gives
    /// "ms-settings:defaultapps?registeredAppUser=Dallario". The name is escaped, so a space would
    /// become %20.
    /// </summary>
    public string DefaultAppsSettingsUri
    {
        get
        {
            return "ms-settings:defaultapps?" +
                   $"registeredAppUser={Uri.EscapeDataString(_options.RegisteredApplicationName)}";
        }
    }

    public void ApplyRegistration(StillImageFileAssociationPreferences preferences, string editorExecutablePath)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        if (string.IsNullOrWhiteSpace(editorExecutablePath))
        {
            throw new ArgumentException("The editor executable path is required.", nameof(editorExecutablePath));
        }

        // The path is made absolute so the stored commands do not depend on the current directory
        // when the shell later runs them.
        var executablePath = Path.GetFullPath(editorExecutablePath);
        if (!File.Exists(executablePath))
        {
            throw new InvalidOperationException($"Dallario could not register file associations because '{executablePath}' does not exist.");
        }

        // Selections are resolved before any write. A registry failure partway through leaves the
        // earlier writes in place.
        var selectedDefinitions = ResolveSelectedDefinitions(preferences);
        WriteApplicationRegistration(executablePath, selectedDefinitions);
        WriteExtensionAssociations(executablePath, selectedDefinitions);
    }

    public void OpenDefaultAppsSettings()
    {
        // UseShellExecute is needed so the shell handles the ms-settings URI. The returned process
        // may be null, and it is disposed at once because nothing waits on it.
        using (_processStarter(new ProcessStartInfo
        {
            FileName = DefaultAppsSettingsUri,
            UseShellExecute = true
        }))
        {
        }
    }

    private void WriteApplicationRegistration(
        string editorExecutablePath,
        IReadOnlyCollection<StillImageFileTypeDefinition> selectedDefinitions)
    {
        var executableName = Path.GetFileName(editorExecutablePath);
        // Keys are named by the executable's file name alone, so C:\Apps\x.exe gives
        // Software\Classes\Applications\x.exe.
        var applicationKeyPath = BuildClassesSubPath($"Applications\\{executableName}");
        var capabilitiesKeyPath = $"{applicationKeyPath}\\Capabilities";
        var fileAssociationsKeyPath = $"{capabilitiesKeyPath}\\FileAssociations";
        var supportedTypesKeyPath = $"{applicationKeyPath}\\SupportedTypes";
        var applicationCommandKeyPath = $"{applicationKeyPath}\\shell\\open\\command";
        var applicationIconKeyPath = $"{applicationKeyPath}\\DefaultIcon";

        // For C:\Apps\x.exe this is "C:\Apps\x.exe" "%1", and the shell puts the opened file in
        // place of %1. The quotes keep paths with spaces intact.
        var launchCommand = $"{Quote(editorExecutablePath)} \"%1\"";
        using (var commandKey = Registry.CurrentUser.CreateSubKey(applicationCommandKeyPath, writable: true)
            ?? throw new InvalidOperationException($"Failed to create file-association command key '{applicationCommandKeyPath}'."))
        {
            commandKey.SetValue(string.Empty, launchCommand, RegistryValueKind.String);
        }

        using (var iconKey = Registry.CurrentUser.CreateSubKey(applicationIconKeyPath, writable: true)
            ?? throw new InvalidOperationException($"Failed to create file-association icon key '{applicationIconKeyPath}'."))
        {
            // The ",0" suffix selects the first icon resource in the executable.
            iconKey.SetValue(string.Empty, $"{Quote(editorExecutablePath)},0", RegistryValueKind.String);
        }

        using (var capabilitiesKey = Registry.CurrentUser.CreateSubKey(capabilitiesKeyPath, writable: true)
            ?? throw new InvalidOperationException($"Failed to create capabilities key '{capabilitiesKeyPath}'."))
        {
            capabilitiesKey.SetValue("ApplicationName", "Dallario", RegistryValueKind.String);
            capabilitiesKey.SetValue(
                "ApplicationDescription",
                "Open supported still image files in Dallario.",
                RegistryValueKind.String);
        }

        using (var fileAssociationsKey = Registry.CurrentUser.CreateSubKey(fileAssociationsKeyPath, writable: true)
            ?? throw new InvalidOperationException($"Failed to create file-associations key '{fileAssociationsKeyPath}'."))
        using (var supportedTypesKey = Registry.CurrentUser.CreateSubKey(supportedTypesKeyPath, writable: true)
            ?? throw new InvalidOperationException($"Failed to create supported-types key '{supportedTypesKeyPath}'."))
        {
            // Loops over every selectable definition, not only the selected ones. This way,
            // extensions deselected since the last run lose their FileAssociations and
            // SupportedTypes values.
            foreach (var definition in StillImageFileTypeCatalog.GetAssociationSelectableDefinitions())
            {
                var selected = selectedDefinitions.Any(selected => string.Equals(selected.Id, definition.Id, StringComparison.OrdinalIgnoreCase));
                foreach (var extension in definition.Extensions)
                {
                    if (selected)
                    {
                        fileAssociationsKey.SetValue(extension, CreateProgId(definition), RegistryValueKind.String);
                        // SupportedTypes needs only the value name, so the data is empty.
                        supportedTypesKey.SetValue(extension, string.Empty, RegistryValueKind.String);
                    }
                    else
                    {
                        DeleteValueIfExists(fileAssociationsKey, extension);
                        DeleteValueIfExists(supportedTypesKey, extension);
                    }
                }
            }
        }

        using var registeredApplicationsKey = Registry.CurrentUser.CreateSubKey(_options.RegisteredApplicationsKeyPath, writable: true)
            ?? throw new InvalidOperationException($"Failed to create registered-applications key '{_options.RegisteredApplicationsKeyPath}'.");
        // The RegisteredApplications value holds the Capabilities key path relative to
        // HKEY_CURRENT_USER. With nothing selected, the application is removed from the list
        // rather than registered with no associations.
        if (selectedDefinitions.Count > 0)
        {
            registeredApplicationsKey.SetValue(_options.RegisteredApplicationName, capabilitiesKeyPath, RegistryValueKind.String);
        }
        else
        {
            DeleteValueIfExists(registeredApplicationsKey, _options.RegisteredApplicationName);
        }
    }

    private void WriteExtensionAssociations(
        string editorExecutablePath,
        IReadOnlyCollection<StillImageFileTypeDefinition> selectedDefinitions)
    {
        foreach (var definition in StillImageFileTypeCatalog.GetAssociationSelectableDefinitions())
        {
            var progId = CreateProgId(definition);
            var progIdKeyPath = BuildClassesSubPath(progId);
            // Ids match case-insensitively, the same way Normalize compares them.
            var selected = selectedDefinitions.Any(selected => string.Equals(selected.Id, definition.Id, StringComparison.OrdinalIgnoreCase));

            if (selected)
            {
                using (var progIdKey = Registry.CurrentUser.CreateSubKey(progIdKeyPath, writable: true)
                    ?? throw new InvalidOperationException($"Failed to create ProgID key '{progIdKeyPath}'."))
                {
                    progIdKey.SetValue(string.Empty, $"Dallario {definition.DisplayName}", RegistryValueKind.String);
                    progIdKey.SetValue("FriendlyTypeName", $"Dallario {definition.DisplayName}", RegistryValueKind.String);
                }

                using (var iconKey = Registry.CurrentUser.CreateSubKey($"{progIdKeyPath}\\DefaultIcon", writable: true)
                    ?? throw new InvalidOperationException($"Failed to create ProgID icon key '{progIdKeyPath}\\DefaultIcon'."))
                {
                    iconKey.SetValue(string.Empty, $"{Quote(editorExecutablePath)},0", RegistryValueKind.String);
                }

                using (var commandKey = Registry.CurrentUser.CreateSubKey($"{progIdKeyPath}\\shell\\open\\command", writable: true)
                    ?? throw new InvalidOperationException($"Failed to create ProgID command key '{progIdKeyPath}\\shell\\open\\command'."))
                {
                    commandKey.SetValue(string.Empty, $"{Quote(editorExecutablePath)} \"%1\"", RegistryValueKind.String);
                }
            }
            else
            {
                // Deleting the whole ProgID tree also removes its DefaultIcon and command subkeys;
                // a missing key is not an error.
                Registry.CurrentUser.DeleteSubKeyTree(progIdKeyPath, throwOnMissingSubKey: false);
            }

            foreach (var extension in definition.Extensions)
            {
                // Example: an extension ".png" gives Software\Classes\.png\OpenWithProgids. The
                // key is created for unselected types too, so the value removal has a key to work
                // on.
                var openWithProgIdsKeyPath = BuildClassesSubPath($"{extension}\\OpenWithProgids");
                using var openWithProgIdsKey = Registry.CurrentUser.CreateSubKey(openWithProgIdsKeyPath, writable: true)
                    ?? throw new InvalidOperationException($"Failed to create OpenWithProgids key '{openWithProgIdsKeyPath}'.");
                if (selected)
                {
                    // Only the value name matters here, so the data is an empty string.
                    openWithProgIdsKey.SetValue(progId, string.Empty, RegistryValueKind.String);
                }
                else
                {
                    DeleteValueIfExists(openWithProgIdsKey, progId);
                }
            }
        }
    }

    private IReadOnlyCollection<StillImageFileTypeDefinition> ResolveSelectedDefinitions(StillImageFileAssociationPreferences preferences)
    {
        // Normalizing here drops blank, unknown and duplicate ids even when the caller skipped the
        // preference service. The result follows catalog order, not preference order.
        var normalized = StillImageFileAssociationPreferenceService.Normalize(preferences);
        var selectedIds = normalized.SelectedTypeIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return StillImageFileTypeCatalog.GetAssociationSelectableDefinitions()
            .Where(definition => selectedIds.Contains(definition.Id))
            .ToArray();
    }

    private static void DeleteValueIfExists(RegistryKey key, string valueName)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(valueName);

        // Registry value names compare case-insensitively, so the existence check uses
        // OrdinalIgnoreCase too.
        if (key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
        {
            key.DeleteValue(valueName, throwOnMissingValue: false);
        }
    }

    private static string Quote(string path)
    {
        // A path already wrapped in quotes is kept as it is. Otherwise quotes are added, so C:\My
        // Apps\x.exe becomes "C:\My Apps\x.exe".
        return path.StartsWith('"') && path.EndsWith('"') ? path : $"\"{path}\"";
    }

    private string BuildClassesSubPath(string relativePath)
    {
        // With the default options, "Dallario.StillImage.png" becomes
        // Software\Classes\Dallario.StillImage.png under HKEY_CURRENT_USER.
        return $"{_options.ClassesKeyPath}\\{relativePath}";
    }

    private static string CreateProgId(StillImageFileTypeDefinition definition)
    {
        // The type id goes into the ProgID as stored, e.g. id "png" gives
        // "Dallario.StillImage.png".
        return $"Dallario.StillImage.{definition.Id}";
    }
}

/// <summary>
/// Holds the registered-application name and the two HKEY_CURRENT_USER-relative key paths used by
/// every write. Other values send all writes to different keys.
/// </summary>
public sealed record StillImageFileAssociationRegistrationOptions(
    string RegisteredApplicationName,
    string RegisteredApplicationsKeyPath,
    string ClassesKeyPath)
{
    public static StillImageFileAssociationRegistrationOptions CreateDefault()
    {
        return new StillImageFileAssociationRegistrationOptions(
            RegisteredApplicationName: "Dallario",
            RegisteredApplicationsKeyPath: "Software\\RegisteredApplications",
            ClassesKeyPath: "Software\\Classes");
    }
}
