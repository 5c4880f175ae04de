using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// The last confirmed region and the last repeatable still capture. A record, so two states with
/// the same values are equal.
/// </summary>
public sealed record RepeatableStillCaptureState(Int32Rect? PreviousRegion, RepeatableStillCaptureRequest? LastStillCapture);

/// <summary>
/// Keeps the repeatable-capture state in one settings file. The Capture host writes it after each
/// confirmed region and completed still; the Control window reads it to enable its repeat buttons.
/// </summary>
public sealed class RepeatableStillCaptureStateService
{
    private const string SettingsFileName = "repeatable-still-capture.json";
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string? _settingsDirectory;

    public RepeatableStillCaptureStateService(string? settingsDirectory = null)
    {
        _settingsDirectory = settingsDirectory;
    }

    /// <summary>
    /// A missing, unreadable or malformed file gives the empty state.
    /// </summary>
    public RepeatableStillCaptureState Load()
    {
        var filePath = GetSettingsFilePath();
        if (!File.Exists(filePath))
        {
            return new RepeatableStillCaptureState(null, null);
        }

        try
        {
            var stored = JsonSerializer.Deserialize<StoredState>(File.ReadAllText(filePath), SerializerOptions);
            return new RepeatableStillCaptureState(
                ToRect(stored?.PreviousRegion),
                stored?.LastStillCapture is { } last
                    ? new RepeatableStillCaptureRequest(last.Mode, last.DelaySeconds, ToRect(last.FixedBounds))
                    : null);
        }
        catch
        {
            return new RepeatableStillCaptureState(null, null);
        }
    }

    /// <summary>
    /// Written to a sibling temporary file and moved over the target, so the Control window never
    /// reads a half-written file.
    /// </summary>
    public void Save(RepeatableStillCaptureState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        var stored = new StoredState(
            ToStored(state.PreviousRegion),
            state.LastStillCapture is { } last
                ? new StoredRequest(last.Mode, last.DelaySeconds, ToStored(last.FixedBounds))
                : null);
        AtomicLocalExportPublishService.WriteFile(
            GetSettingsFilePath(),
            temporaryFilePath => File.WriteAllText(temporaryFilePath, JsonSerializer.Serialize(stored, SerializerOptions)));
    }

    private string GetSettingsFilePath()
    {
        var directory = string.IsNullOrWhiteSpace(_settingsDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dallario")
            : _settingsDirectory;
        return Path.Combine(directory, SettingsFileName);
    }

    private static Int32Rect? ToRect(StoredRect? rect) =>
        rect is null ? null : new Int32Rect(rect.X, rect.Y, rect.Width, rect.Height);

    private static StoredRect? ToStored(Int32Rect? rect) =>
        rect is { } value ? new StoredRect(value.X, value.Y, value.Width, value.Height) : null;

    private sealed record StoredState(StoredRect? PreviousRegion, StoredRequest? LastStillCapture);

    private sealed record StoredRequest(CaptureMode Mode, int DelaySeconds, StoredRect? FixedBounds);

    private sealed record StoredRect(int X, int Y, int Width, int Height);
}
