using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Hands captures from the Capture host to the Editor through files in one handoff folder
/// (LocalApplicationData\Dallario\handoff): a still is a PNG plus its context JSON, a motion
/// session is a folder of frames with a manifest. The Editor's launch arguments name those files;
/// this class both writes and reads them, so the flags are private to it.
/// </summary>
public sealed class CaptureHandoffService
{
    // Both flags differ from every other Editor argument ("--capture-failed", "--hide-for-capture",
    // ...), and a lone path never starts with "--", so neither parse can take another command.
    private const string StillHandoffFlag = "--capture-handoff";
    private const string MotionHandoffFlag = "--motion-handoff";
    private const string ModeOption = "--mode";
    private const string BoundsOption = "--bounds";
    private const string CapturedAtOption = "--captured-at";
    private const string ContextOption = "--context";
    private const string StillFilePrefix = "capture-";
    private const string MotionFolderPrefix = "motion-";
    private const string MotionManifestFileName = "manifest.json";

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string? _handoffRootDirectory;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly CaptureFileService _captureFileService = new();

    public CaptureHandoffService(string? handoffRootDirectory = null, Func<DateTimeOffset>? utcNow = null)
    {
        _handoffRootDirectory = handoffRootDirectory;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Writes the image as PNG and, when the snapshot has one, its context metadata as JSON beside
    /// it. The names carry the capture time and a GUID, so captures never overwrite each other.
    /// </summary>
    public CaptureHandoffDescriptor PersistSnapshot(CaptureSnapshot snapshot, string? handoffRootDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var rootDirectory = ResolveRootDirectory(handoffRootDirectory);
        Directory.CreateDirectory(rootDirectory);
        var baseName = string.Create(
            CultureInfo.InvariantCulture,
            $"{StillFilePrefix}{snapshot.CapturedAt.UtcDateTime:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}");
        var imagePath = Path.Combine(rootDirectory, baseName + ".png");
        _captureFileService.SaveAsPng(snapshot.Image, imagePath);

        string? contextPath = null;
        if (snapshot.ContextMetadata is not null)
        {
            contextPath = Path.Combine(rootDirectory, baseName + ".context.json");
            File.WriteAllText(contextPath, JsonSerializer.Serialize(snapshot.ContextMetadata, SerializerOptions));
        }

        return new CaptureHandoffDescriptor(
            imagePath,
            snapshot.Mode,
            snapshot.Bounds,
            snapshot.CapturedAt,
            contextPath,
            snapshot.ContextMetadata);
    }

    /// <summary>
    /// For example: --capture-handoff &lt;png&gt; --mode Region --bounds 10,20,800,600 --captured-at
    /// &lt;ISO 8601&gt; [--context &lt;json&gt;].
    /// </summary>
    public IReadOnlyList<string> CreateLaunchArguments(CaptureHandoffDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        var args = new List<string>
        {
            StillHandoffFlag,
            descriptor.ImagePath,
            ModeOption,
            descriptor.Mode.ToString(),
            BoundsOption,
            string.Create(
                CultureInfo.InvariantCulture,
                $"{descriptor.Bounds.X},{descriptor.Bounds.Y},{descriptor.Bounds.Width},{descriptor.Bounds.Height}"),
            CapturedAtOption,
            descriptor.CapturedAt.ToString("O", CultureInfo.InvariantCulture)
        };

        if (descriptor.ContextPath is not null)
        {
            args.Add(ContextOption);
            args.Add(descriptor.ContextPath);
        }

        return args;
    }

    public IReadOnlyList<string> CreateLaunchArguments(MotionCaptureHandoffDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return [MotionHandoffFlag, descriptor.ManifestPath];
    }

    /// <summary>
    /// Accepts only what CreateLaunchArguments writes: the image path, then mode, bounds and capture
    /// time (each required) and an optional context path, as option pairs in any order. The
    /// context metadata itself is read later, by LoadSnapshot.
    /// </summary>
    public bool TryParseLaunchArguments(IReadOnlyList<string> args, out CaptureHandoffDescriptor? descriptor)
    {
        descriptor = null;
        if (args is null ||
            args.Count < 2 ||
            args.Count % 2 != 0 ||
            !string.Equals(args[0], StillHandoffFlag, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(args[1]))
        {
            return false;
        }

        CaptureMode? mode = null;
        Int32Rect? bounds = null;
        DateTimeOffset? capturedAt = null;
        string? contextPath = null;
        for (var index = 2; index < args.Count; index += 2)
        {
            var value = args[index + 1];
            switch (args[index])
            {
                case ModeOption when Enum.TryParse<CaptureMode>(value, ignoreCase: false, out var parsedMode) &&
                                     Enum.IsDefined(parsedMode):
                    mode = parsedMode;
                    break;
                case BoundsOption when TryParseBounds(value, out var parsedBounds):
                    bounds = parsedBounds;
                    break;
                case CapturedAtOption when DateTimeOffset.TryParseExact(
                    value,
                    "O",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsedCapturedAt):
                    capturedAt = parsedCapturedAt;
                    break;
                case ContextOption:
                    contextPath = value;
                    break;
                default:
                    return false;
            }
        }

        if (mode is null || bounds is null || capturedAt is null)
        {
            return false;
        }

        descriptor = new CaptureHandoffDescriptor(args[1], mode.Value, bounds.Value, capturedAt.Value, contextPath);
        return true;
    }

    public bool TryParseMotionLaunchArguments(IReadOnlyList<string> args, out MotionCaptureHandoffDescriptor? descriptor)
    {
        descriptor = null;
        if (args is null ||
            args.Count != 2 ||
            !string.Equals(args[0], MotionHandoffFlag, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(args[1]))
        {
            return false;
        }

        descriptor = new MotionCaptureHandoffDescriptor(args[1]);
        return true;
    }

    /// <summary>
    /// The image is decoded fully into memory, so the handoff files can be deleted right after. A
    /// context file that is missing or unreadable leaves the snapshot without context metadata
    /// rather than losing the capture.
    /// </summary>
    public CaptureSnapshot LoadSnapshot(CaptureHandoffDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        var image = _captureFileService.LoadFromPng(descriptor.ImagePath);
        var contextMetadata = descriptor.ContextMetadata ?? TryLoadContextMetadata(descriptor.ContextPath);
        return new CaptureSnapshot(image, descriptor.Mode, descriptor.Bounds, descriptor.CapturedAt, contextMetadata);
    }

    /// <summary>
    /// Creates an empty session folder for a motion recording; the manifest path inside it is not
    /// written until SaveMotionSession.
    /// </summary>
    public MotionCaptureHandoffDescriptor CreateMotionSessionDescriptor(string? handoffRootDirectory = null)
    {
        var sessionDirectory = Path.Combine(
            ResolveRootDirectory(handoffRootDirectory),
            string.Create(
                CultureInfo.InvariantCulture,
                $"{MotionFolderPrefix}{_utcNow().UtcDateTime:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}"));
        Directory.CreateDirectory(sessionDirectory);
        return new MotionCaptureHandoffDescriptor(Path.Combine(sessionDirectory, MotionManifestFileName));
    }

    /// <summary>
    /// Writes the session as the manifest at its descriptor's path; frame file names are relative
    /// to the manifest's folder. The manifest is replaced in one move, so a reader never sees half
    /// of it.
    /// </summary>
    public void SaveMotionSession(MotionCaptureSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        AtomicLocalExportPublishService.WriteFile(
            session.Descriptor.ManifestPath,
            temporaryPath => File.WriteAllText(temporaryPath, JsonSerializer.Serialize(session, SerializerOptions)));
    }

    /// <summary>
    /// The session's descriptor is the one given, wherever the folder has been moved since it was
    /// written.
    /// </summary>
    public MotionCaptureSession LoadMotionSession(MotionCaptureHandoffDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        var session = JsonSerializer.Deserialize<MotionCaptureSession>(
                File.ReadAllText(descriptor.ManifestPath),
                SerializerOptions)
            ?? throw new InvalidDataException($"The motion session manifest '{descriptor.ManifestPath}' is empty.");
        return session with
        {
            Descriptor = descriptor,
            Frames = session.Frames ?? []
        };
    }

    /// <summary>
    /// Decodes one frame fully; the snapshot has the session's bounds and the frame's capture time.
    /// </summary>
    public CaptureSnapshot LoadMotionFrame(MotionCaptureSession session, int frameIndex)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentOutOfRangeException.ThrowIfNegative(frameIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(frameIndex, session.FrameCount);

        var frame = session.Frames[frameIndex];
        var sessionDirectory = Path.GetDirectoryName(session.Descriptor.ManifestPath) ?? string.Empty;
        var image = _captureFileService.LoadBitmap(Path.Combine(sessionDirectory, frame.FileName));
        return new CaptureSnapshot(image, CaptureMode.Motion, session.Bounds, frame.CapturedAt);
    }

    /// <summary>
    /// Deletes the image and its context file. Only files inside the handoff folder are deleted, so
    /// a path passed in from outside never removes a user's file; failures are ignored.
    /// </summary>
    public void TryDeleteHandoffFile(CaptureHandoffDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        TryDeleteFile(descriptor.ImagePath);
        if (descriptor.ContextPath is not null)
        {
            TryDeleteFile(descriptor.ContextPath);
        }
    }

    /// <summary>
    /// Deletes the whole session folder, but only a motion folder directly inside the handoff
    /// folder; failures are ignored.
    /// </summary>
    public void TryDeleteHandoffFiles(MotionCaptureHandoffDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        try
        {
            var sessionDirectory = Path.GetDirectoryName(Path.GetFullPath(descriptor.ManifestPath));
            if (sessionDirectory is null ||
                !Path.GetFileName(sessionDirectory).StartsWith(MotionFolderPrefix, StringComparison.Ordinal) ||
                !IsDirectlyInsideRoot(Path.GetDirectoryName(sessionDirectory)) ||
                !Directory.Exists(sessionDirectory))
            {
                return;
            }

            Directory.Delete(sessionDirectory, recursive: true);
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(CaptureHandoffService), $"Deleting motion handoff '{descriptor.ManifestPath}' failed.", exception);
        }
    }

    /// <summary>
    /// Deletes handoff files and session folders last written before now minus maxAge, and returns
    /// how many items went. An item that cannot be deleted is skipped and not counted.
    /// </summary>
    public int CleanupStaleHandoffFiles(TimeSpan maxAge, string? handoffRootDirectory = null)
    {
        var rootDirectory = ResolveRootDirectory(handoffRootDirectory);
        if (!Directory.Exists(rootDirectory))
        {
            return 0;
        }

        var cutoffUtc = (_utcNow() - maxAge).UtcDateTime;
        var deletedCount = 0;
        foreach (var entry in new DirectoryInfo(rootDirectory).EnumerateFileSystemInfos())
        {
            try
            {
                if (entry.LastWriteTimeUtc >= cutoffUtc)
                {
                    continue;
                }

                if (entry is DirectoryInfo directory)
                {
                    directory.Delete(recursive: true);
                }
                else
                {
                    entry.Delete();
                }

                deletedCount++;
            }
            catch (Exception exception)
            {
                RunLog.Error(nameof(CaptureHandoffService), $"Deleting stale handoff item '{entry.FullName}' failed.", exception);
            }
        }

        return deletedCount;
    }

    private CaptureContextMetadata? TryLoadContextMetadata(string? contextPath)
    {
        if (contextPath is null || !File.Exists(contextPath))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<CaptureContextMetadata>(File.ReadAllText(contextPath), SerializerOptions);
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(CaptureHandoffService), $"Reading handoff context '{contextPath}' failed.", exception);
            return null;
        }
    }

    private void TryDeleteFile(string path)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            if (IsDirectlyInsideRoot(Path.GetDirectoryName(fullPath)) && File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
        }
        catch (Exception exception)
        {
            RunLog.Error(nameof(CaptureHandoffService), $"Deleting handoff file '{path}' failed.", exception);
        }
    }

    private bool IsDirectlyInsideRoot(string? directory) =>
        directory is not null &&
        string.Equals(
            Path.TrimEndingDirectorySeparator(directory),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(ResolveRootDirectory(null))),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Order: the per-call folder, the constructor's folder, LocalApplicationData\Dallario\handoff,
    /// then the temp folder when there is no local application data folder.
    /// </summary>
    private string ResolveRootDirectory(string? handoffRootDirectory)
    {
        if (!string.IsNullOrWhiteSpace(handoffRootDirectory))
        {
            return handoffRootDirectory;
        }

        if (!string.IsNullOrWhiteSpace(_handoffRootDirectory))
        {
            return _handoffRootDirectory;
        }

        var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrWhiteSpace(localApplicationData)
            ? Path.Combine(Path.GetTempPath(), "Dallario", "handoff")
            : Path.Combine(localApplicationData, "Dallario", "handoff");
    }

    /// <summary>
    /// "x,y,width,height" in invariant integers; the width and height may not be negative.
    /// </summary>
    private static bool TryParseBounds(string value, out Int32Rect bounds)
    {
        bounds = Int32Rect.Empty;
        var parts = value.Split(',');
        if (parts.Length != 4 ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y) ||
            !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width) ||
            !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height) ||
            width < 0 ||
            height < 0)
        {
            return false;
        }

        bounds = new Int32Rect(x, y, width, height);
        return true;
    }
}
