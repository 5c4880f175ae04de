/*
 * Saves and loads a ZIP project bundle that holds one PNG entry per still capture and a JSON
 * manifest. Save checks its input, builds the manifest through CreateManifest, which also picks
 * each capture's entry name, then writes the images and manifest to a temporary file and moves it
 * over the target. Load reads the manifest first, checks its version, and copies each capture's
 * bytes into memory so previews can be decoded now and full images later. The private records
 * below are shared by both paths, so their shape is the on-disk format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dallario.Models;

namespace Dallario.Services;

public sealed class StillCaptureProjectService
{
    public const string DefaultFileExtension = ".dallario";

    private const string ManifestEntryName = "manifest.json";
    private const string CaptureEntryDirectory = "captures";
    /// <summary>
    /// Save always stamps this value, and Load rejects only higher versions, so older or equal
    /// versions still load.
    /// </summary>
    private const int CurrentFormatVersion = 1;
    /// <summary>
    /// The same options are used for writing and reading so both sides agree, and the string enum
    /// converter stores CaptureMode by member name, which means renaming a member breaks existing
    /// files but reordering does not.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly CaptureFileService _captureFileService;

    /// <summary>
    /// A null argument falls back to a fresh CaptureFileService, which does all PNG encoding and
    /// decoding for both Save and Load.
    /// </summary>
    public StillCaptureProjectService(CaptureFileService? captureFileService = null)
    {
        _captureFileService = captureFileService ?? new CaptureFileService();
    }

    /// <summary>
    /// Builds the default save filename for a project from the given capture timestamp.
    /// </summary>
    public string CreateDefaultFileName(DateTimeOffset capturedAt)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"dallario-project-{capturedAt:yyyyMMdd-HHmmss}{DefaultFileExtension}");

    /// <summary>
    /// Serialises the full in-editor state (all still captures, the currently displayed
    /// capture/annotations, and the guide-draft fields) into a single ZIP-based project bundle.
    /// Writes atomically through a temporary file so a crash mid-save cannot corrupt an
    /// existing project at the same path.
    /// </summary>
    public void Save(
        string projectPath,
        IReadOnlyList<CaptureSnapshot> captures,
        int currentCaptureIndex,
        IReadOnlyList<AnnotationElement> currentAnnotations,
        string guideDocumentTitle,
        string guideDocumentSubtitle,
        IReadOnlyList<GuideDraftStateEntry> guideSteps)
    {
        // Every check runs before any disk work, so invalid input leaves no directory or temporary
        // file behind.
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            throw new ArgumentException("A project path is required.", nameof(projectPath));
        }

        ArgumentNullException.ThrowIfNull(captures);
        ArgumentNullException.ThrowIfNull(currentAnnotations);
        ArgumentNullException.ThrowIfNull(guideSteps);

        if (captures.Count == 0)
        {
            throw new InvalidOperationException("At least one still capture is required to save a project.");
        }

        // Motion captures are rejected here, and Load skips any Motion entries it finds.
        if (captures.Any(capture => capture.Mode == CaptureMode.Motion))
        {
            throw new InvalidOperationException("Motion captures are not supported by the first still-project format.");
        }

        // With three captures only 0, 1 or 2 pass, and that index is stored as the manifest's
        // current capture.
        if (currentCaptureIndex < 0 || currentCaptureIndex >= captures.Count)
        {
            throw new ArgumentOutOfRangeException(
                nameof(currentCaptureIndex),
                currentCaptureIndex,
                "The current capture index must resolve to a saved still capture.");
        }

        // A bare file name gives an empty directory, so CreateDirectory is skipped and the file
        // lands in the working directory.
        var directory = Path.GetDirectoryName(projectPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temporary file sits in the same directory as the target, for example
        // "a/b.dallario.tmp" for "a/b.dallario".
        var temporaryPath = projectPath + ".tmp";
        // The manifest is built before the archive because entry i of manifest.Captures supplies
        // the file name for captures[i] in the loop below.
        var manifest = CreateManifest(
            captures,
            currentCaptureIndex,
            currentAnnotations,
            guideDocumentTitle,
            guideDocumentSubtitle,
            guideSteps);

        try
        {
            // Clears a leftover temporary file from an earlier failed save.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            // The archive must be disposed, which finishes the ZIP, before the move below, so this
            // block closes before File.Move runs.
            using (var fileStream = File.Create(temporaryPath))
            using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create, leaveOpen: false))
            {
                for (var index = 0; index < captures.Count; index++)
                {
                    var capture = captures[index];
                    var entryName = manifest.Captures[index].FileName;
                    var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);

                    // Each PNG is encoded into memory first, and rewinding the buffer is required
                    // or CopyTo would copy nothing into the entry.
                    using var pngBuffer = new MemoryStream();
                    _captureFileService.SaveAsPng(capture.Image, pngBuffer);
                    pngBuffer.Position = 0;

                    using var entryStream = entry.Open();
                    pngBuffer.CopyTo(entryStream);
                }

                // The manifest is written after the images, but Load finds entries by name, so
                // entry order does not matter when reading.
                var manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
                using var manifestStream = manifestEntry.Open();
                // UTF-8 is written without a byte order mark, and the explicit Flush pushes the
                // text into the entry before the writer and stream are disposed.
                using var manifestWriter = new StreamWriter(manifestStream, new UTF8Encoding(false), 1024, leaveOpen: true);
                manifestWriter.Write(JsonSerializer.Serialize(manifest, SerializerOptions));
                manifestWriter.Flush();
            }

            // An existing project at this path is replaced only after the new bundle is completely
            // written.
            File.Move(temporaryPath, projectPath, overwrite: true);
        }
        catch
        {
            // Any failure removes the temporary file and rethrows the original exception, and the
            // cleanup itself never throws.
            TryDeleteTemporaryFile(temporaryPath);
            throw;
        }
    }

    /// <summary>
    /// Reads a project bundle produced by <see cref="Save"/> back into a
    /// <see cref="StillCaptureProjectState"/>. Each still capture's full-resolution PNG is kept
    /// in memory and decoded lazily through <see cref="CaptureSnapshot.SourceLoader"/>; only a
    /// small preview of each capture is decoded up front.
    /// </summary>
    public StillCaptureProjectState Load(string projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            throw new ArgumentException("A project path is required.", nameof(projectPath));
        }

        if (!File.Exists(projectPath))
        {
            throw new FileNotFoundException("The requested Dallario project file does not exist.", projectPath);
        }

        // The archive lives only for this method, which is why every image is copied into a byte
        // array before the lazy loaders capture it.
        using var fileStream = File.OpenRead(projectPath);
        using var archive = new ZipArchive(fileStream, ZipArchiveMode.Read, leaveOpen: false);

        var manifestEntry = archive.GetEntry(ManifestEntryName)
            ?? throw new InvalidOperationException("The Dallario project is missing its manifest.");

        ProjectManifest manifest;
        using (var manifestStream = manifestEntry.Open())
        {
            // Deserialize returns null when the JSON is the literal null, which is reported as an
            // invalid manifest.
            manifest = JsonSerializer.Deserialize<ProjectManifest>(manifestStream, SerializerOptions)
                ?? throw new InvalidOperationException("The Dallario project manifest is invalid.");
        }

        if (manifest.FormatVersion > CurrentFormatVersion)
        {
            throw new InvalidOperationException(
                $"The Dallario project format version {manifest.FormatVersion} is newer than the current supported version {CurrentFormatVersion}.");
        }

        // Captures can be null when the JSON omits the property.
        if (manifest.Captures is null || manifest.Captures.Count == 0)
        {
            throw new InvalidOperationException("The Dallario project does not contain any still captures.");
        }

        var restoredCaptures = new List<CaptureSnapshot>(manifest.Captures.Count);

        foreach (var entry in manifest.Captures)
        {
            // Skipped Motion entries get no slot in the restored list.
            if (entry.Mode == CaptureMode.Motion)
            {
                continue;
            }

            // One missing image entry aborts the whole load rather than dropping that capture.
            var archiveEntry = archive.GetEntry(entry.FileName)
                ?? throw new InvalidOperationException($"The Dallario project is missing capture asset '{entry.FileName}'.");

            byte[] imageBytes;
            using (var entryStream = archiveEntry.Open())
            using (var buffer = new MemoryStream())
            {
                entryStream.CopyTo(buffer);
                imageBytes = buffer.ToArray();
            }

            // The preview is decoded now, while the full image is decoded only when the loader
            // runs, and each run wraps the same shared read-only byte array in a new stream.
            var preview = _captureFileService.LoadPreviewFromPng(new MemoryStream(imageBytes, writable: false), 320);
            restoredCaptures.Add(new CaptureSnapshot(
                preview,
                entry.Mode,
                new System.Windows.Int32Rect(entry.X, entry.Y, entry.Width, entry.Height),
                entry.CapturedAt,
                () => _captureFileService.LoadFromPng(new MemoryStream(imageBytes, writable: false)),
                entry.ContextMetadata));
        }

        // This is reached when every manifest entry was a Motion capture.
        if (restoredCaptures.Count == 0)
        {
            throw new InvalidOperationException("The Dallario project did not contain any supported still captures.");
        }

        // An out-of-range stored index falls back to the last capture: with 3 restored captures, a
        // stored 5 or -1 both become 2.
        var resolvedCurrentCaptureIndex = manifest.CurrentCaptureIndex >= 0 && manifest.CurrentCaptureIndex < restoredCaptures.Count
            ? manifest.CurrentCaptureIndex
            : restoredCaptures.Count - 1;

        var restoredAnnotations = StillCaptureProjectAnnotationCodec.Deserialize(manifest.CurrentAnnotations);
        // This separates a manifest with no guide section from one with an empty guide, and Save
        // always writes a guide section.
        var hasGuideState = manifest.Guide is not null;
        // Null or empty step lists give an empty array, and null titles or notes become empty
        // strings.
        var restoredGuideSteps = manifest.Guide?.Steps is { Count: > 0 } steps
            ? steps.Select(step => new GuideDraftStateEntry(step.CaptureIndex, step.Title ?? string.Empty, step.Notes ?? string.Empty)).ToArray()
            : Array.Empty<GuideDraftStateEntry>();

        return new StillCaptureProjectState(
            restoredCaptures,
            resolvedCurrentCaptureIndex,
            restoredAnnotations,
            manifest.Guide?.DocumentTitle ?? string.Empty,
            manifest.Guide?.DocumentSubtitle ?? string.Empty,
            hasGuideState,
            restoredGuideSteps);
    }

    /// <summary>
    /// Names follow "captures/capture-NN-&lt;timestamp&gt;.png", where NN is index+1 padded by D2:
    /// index 0 gives "capture-01", index 11 gives "capture-12", and index 99 gives "capture-100".
    /// The index prefix keeps names unique even when two captures share a timestamp.
    /// </summary>
    private static ProjectManifest CreateManifest(
        IReadOnlyList<CaptureSnapshot> captures,
        int currentCaptureIndex,
        IReadOnlyList<AnnotationElement> currentAnnotations,
        string guideDocumentTitle,
        string guideDocumentSubtitle,
        IReadOnlyList<GuideDraftStateEntry> guideSteps)
    {
        var captureEntries = new List<ProjectCaptureEntry>(captures.Count);

        for (var index = 0; index < captures.Count; index++)
        {
            var capture = captures[index];
            var fileName = $"{CaptureEntryDirectory}/capture-{index + 1:D2}-{capture.CapturedAt:yyyyMMdd-HHmmssfff}.png";
            captureEntries.Add(new ProjectCaptureEntry(
                fileName,
                capture.Mode,
                capture.Bounds.X,
                capture.Bounds.Y,
                capture.Bounds.Width,
                capture.Bounds.Height,
                capture.CapturedAt,
                capture.ContextMetadata));
        }

        // The guide state is always present in saved manifests, even when it has no steps and
        // empty titles.
        return new ProjectManifest(
            CurrentFormatVersion,
            captureEntries,
            currentCaptureIndex,
            StillCaptureProjectAnnotationCodec.Serialize(currentAnnotations),
            new ProjectGuideState(
                guideDocumentTitle,
                guideDocumentSubtitle,
                guideSteps.Select(step => new ProjectGuideStepEntry(step.CaptureIndex, step.Title, step.Notes)).ToArray()));
    }

    /// <summary>
    /// Returns at once when no temporary file exists, so it is safe to call after any failure point
    /// in Save.
    /// </summary>
    private static void TryDeleteTemporaryFile(string temporaryPath)
    {
        if (!File.Exists(temporaryPath))
        {
            return;
        }

        try
        {
            File.Delete(temporaryPath);
        }
        catch (Exception ex)
        {
            // Best-effort cleanup only; the original save failure is what the caller needs to see,
            // so log but do not rethrow.
            RunLog.Error(nameof(StillCaptureProjectService), $"Deleting temporary project file '{temporaryPath}' failed.", ex);
        }
    }

    /// <summary>
    /// With no naming policy set, these property names appear unchanged as JSON keys, so renaming
    /// one changes the file format.
    /// </summary>
    private sealed record ProjectManifest(
        int FormatVersion,
        IReadOnlyList<ProjectCaptureEntry> Captures,
        int CurrentCaptureIndex,
        IReadOnlyList<StillCaptureProjectAnnotationEntry> CurrentAnnotations,
        ProjectGuideState? Guide);

    /// <summary>
    /// ContextMetadata defaults to null, so manifests without it still deserialize.
    /// </summary>
    private sealed record ProjectCaptureEntry(
        string FileName,
        CaptureMode Mode,
        int X,
        int Y,
        int Width,
        int Height,
        DateTimeOffset CapturedAt,
        CaptureContextMetadata? ContextMetadata = null);

    private sealed record ProjectGuideState(
        string DocumentTitle,
        string DocumentSubtitle,
        IReadOnlyList<ProjectGuideStepEntry> Steps);

    /// <summary>
    /// CaptureIndex is stored as given by the caller, and Load does not range-check it.
    /// </summary>
    private sealed record ProjectGuideStepEntry(
        int CaptureIndex,
        string Title,
        string Notes);
}
