/*
 * Keeps a short history of still captures on disk as PNG files plus one JSON manifest in a session
 * folder, so the history can be restored on a later run. Load reads the manifest and rebuilds
 * snapshots that hold a small preview and load their full image on demand. Store, ResetToCurrent
 * and ReplaceHistory first write the new images, then update the in-memory entry list, rewrite the
 * manifest from that list, and delete PNGs the list no longer names. Images and the manifest are
 * each written to a .tmp file and then moved into place, and leftover .tmp files are swept on load
 * and after every orphan cleanup. The entry list and the last resolved folder are state shared by
 * every public call.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario.Services;

public sealed class StillCaptureSessionPersistenceService
{
    private const string SessionDirectoryName = "still-session";
    private const string ManifestFileName = "manifest.json";
    /// <summary>
    /// Enums are written as their names, so renaming a CaptureMode member makes older manifests
    /// fail to deserialize, and Load then treats them as empty.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly CaptureFileService _captureFileService;
    /// <summary>
    /// The last folder a public call resolved; ResolveSessionDirectory reuses it when no argument
    /// is given, so a folder passed once stays the target for later calls.
    /// </summary>
    private string? _resolvedSessionDirectory;
    /// <summary>
    /// Entries in manifest order, oldest first; the next manifest write records exactly this list,
    /// and orphan cleanup keeps only the PNGs it names.
    /// </summary>
    private readonly List<PersistedCaptureEntry> _persistedCaptures = [];

    public StillCaptureSessionPersistenceService(CaptureFileService? captureFileService = null)
    {
        _captureFileService = captureFileService ?? new CaptureFileService();
    }

    public IReadOnlyList<CaptureSnapshot> Load(string? sessionDirectory = null)
    {
        var resolvedSessionDirectory = ResolveSessionDirectory(sessionDirectory);
        _resolvedSessionDirectory = resolvedSessionDirectory;
        // Cleared before anything is read, so a failed or empty load never leaves entries from an
        // earlier folder behind.
        _persistedCaptures.Clear();
        DeleteStaleTemporaryFiles(resolvedSessionDirectory);

        var manifestPath = GetManifestPath(resolvedSessionDirectory);
        if (!File.Exists(manifestPath))
        {
            return [];
        }

        SessionManifest? manifest;
        try
        {
            // Malformed JSON is logged and treated as an empty session; the folder and its images
            // are left untouched in that case.
            manifest = JsonSerializer.Deserialize<SessionManifest>(File.ReadAllText(manifestPath), SerializerOptions);
        }
        catch (Exception ex)
        {
            RunLog.Error(nameof(StillCaptureSessionPersistenceService), $"Loading still-session manifest '{manifestPath}' failed.", ex);
            return [];
        }

        // Covers both a null manifest and a manifest with a null or empty capture list.
        if (manifest?.Captures is not { Count: > 0 })
        {
            return [];
        }

        var restoredCaptures = new List<CaptureSnapshot>(manifest.Captures.Count);
        var retainedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hasMissingImage = false;

        foreach (var entry in manifest.Captures)
        {
            var imagePath = Path.Combine(resolvedSessionDirectory, entry.FileName);
            if (!File.Exists(imagePath))
            {
                hasMissingImage = true;
                RunLog.Error(nameof(StillCaptureSessionPersistenceService), $"Persisted still-session image '{imagePath}' is missing.", null);
                continue;
            }

            try
            {
                // The preview is decoded now, while the full image is read only when the
                // snapshot's loader delegate runs, and that delegate captures this entry's path.
                var preview = _captureFileService.LoadPreviewFromPng(imagePath, 320);
                restoredCaptures.Add(new CaptureSnapshot(
                    preview,
                    entry.Mode,
                    new System.Windows.Int32Rect(entry.X, entry.Y, entry.Width, entry.Height),
                    entry.CapturedAt,
                    () => _captureFileService.LoadFromPng(imagePath),
                    entry.ContextMetadata));
                _persistedCaptures.Add(entry);
                retainedFiles.Add(entry.FileName);
            }
            catch (Exception ex)
            {
                // A file that exists but cannot be decoded is handled like a missing one and
                // dropped from the restored history.
                hasMissingImage = true;
                RunLog.Error(nameof(StillCaptureSessionPersistenceService), $"Loading still-session image '{imagePath}' failed.", ex);
            }
        }

        // The manifest is rewritten only when an entry failed to load, so stray PNGs are not swept
        // on a clean load. For example, if the manifest names three images and one is gone, it is
        // rewritten with two and any other PNG is deleted; if all three fail, the whole folder is
        // deleted.
        if (hasMissingImage)
        {
            if (_persistedCaptures.Count == 0)
            {
                Clear(resolvedSessionDirectory);
                return [];
            }

            WriteManifestAtomically(resolvedSessionDirectory);
            DeleteOrphanedCaptureFiles(resolvedSessionDirectory, retainedFiles);
        }

        return restoredCaptures;
    }

    public void Store(CaptureSnapshot snapshot, string? sessionDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var resolvedSessionDirectory = ResolveAndEnsureSessionDirectory(sessionDirectory);

        // The image is saved before the entry joins the list, so a throwing save leaves the list
        // and manifest unchanged; a crash after the save leaves only an orphan PNG for a later
        // cleanup.
        var entry = PersistSnapshotImage(snapshot, resolvedSessionDirectory);

        _persistedCaptures.Add(entry);
        // Keeps at most 12 entries by dropping the oldest; storing a 13th removes the first, and
        // its PNG is deleted by the cleanup below.
        while (_persistedCaptures.Count > 12)
        {
            _persistedCaptures.RemoveAt(0);
        }

        WriteManifestAtomically(resolvedSessionDirectory);
        DeleteOrphanedCaptureFiles(resolvedSessionDirectory, _persistedCaptures.Select(item => item.FileName));
    }

    public void ResetToCurrent(CaptureSnapshot? snapshot, string? sessionDirectory = null)
    {
        if (snapshot is null)
        {
            Clear(sessionDirectory);
            return;
        }

        var resolvedSessionDirectory = ResolveAndEnsureSessionDirectory(sessionDirectory);
        var entry = PersistSnapshotImage(snapshot, resolvedSessionDirectory);

        // The list is replaced only after the new image is safely on disk; the cleanup then
        // deletes every other PNG.
        _persistedCaptures.Clear();
        _persistedCaptures.Add(entry);
        WriteManifestAtomically(resolvedSessionDirectory);
        DeleteOrphanedCaptureFiles(resolvedSessionDirectory, [entry.FileName]);
    }

    public void ReplaceHistory(IReadOnlyList<CaptureSnapshot> snapshots, string? sessionDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(snapshots);

        // Motion captures are dropped before the count limit applies: 15 snapshots with 2 Motion
        // leave 13, and only the newest 12 of those are kept.
        var historyToPersist = snapshots
            .Where(snapshot => snapshot.Mode != CaptureMode.Motion)
            .TakeLast(12)
            .ToArray();

        if (historyToPersist.Length == 0)
        {
            Clear(sessionDirectory);
            return;
        }

        var resolvedSessionDirectory = ResolveAndEnsureSessionDirectory(sessionDirectory);

        var persistedEntries = new List<PersistedCaptureEntry>(historyToPersist.Length);
        // Every snapshot gets a fresh file name, even one already on disk, and the old files go
        // later as orphans. If a save throws partway, the list and manifest stay as before, and
        // the files already written stay until a later cleanup.
        foreach (var historySnapshot in historyToPersist)
        {
            persistedEntries.Add(PersistSnapshotImage(historySnapshot, resolvedSessionDirectory));
        }

        _persistedCaptures.Clear();
        _persistedCaptures.AddRange(persistedEntries);

        WriteManifestAtomically(resolvedSessionDirectory);
        DeleteOrphanedCaptureFiles(resolvedSessionDirectory, _persistedCaptures.Select(item => item.FileName));
    }

    public void Clear(string? sessionDirectory = null)
    {
        var resolvedSessionDirectory = ResolveSessionDirectory(sessionDirectory);
        _resolvedSessionDirectory = resolvedSessionDirectory;
        // The list is emptied and the folder remembered even when deletion fails; a failure is
        // logged, not thrown.
        _persistedCaptures.Clear();
        if (!Directory.Exists(resolvedSessionDirectory))
        {
            return;
        }

        try
        {
            Directory.Delete(resolvedSessionDirectory, recursive: true);
        }
        catch (Exception ex)
        {
            RunLog.Error(nameof(StillCaptureSessionPersistenceService), $"Clearing still-session directory '{resolvedSessionDirectory}' failed.", ex);
        }
    }

    internal string GetSessionDirectory(string? sessionDirectory = null) => ResolveSessionDirectory(sessionDirectory);

    private PersistedCaptureEntry PersistSnapshotImage(CaptureSnapshot snapshot, string resolvedSessionDirectory)
    {
        var fileName = CreateCaptureFileName(snapshot.CapturedAt);
        var imagePath = Path.Combine(resolvedSessionDirectory, fileName);

        var entry = new PersistedCaptureEntry(
            fileName,
            snapshot.Mode,
            snapshot.Bounds.X,
            snapshot.Bounds.Y,
            snapshot.Bounds.Width,
            snapshot.Bounds.Height,
            snapshot.CapturedAt,
            snapshot.ContextMetadata);

        SaveImageAtomically(snapshot.Image, imagePath);
        return entry;
    }

    private void SaveImageAtomically(BitmapSource image, string imagePath)
    {
        var temporaryPath = imagePath + ".tmp";
        try
        {
            // A leftover .tmp from an interrupted save is removed first, so the new PNG is written
            // to a fresh file.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            _captureFileService.SaveAsPng(image, temporaryPath);
            // The finished PNG is moved over the target, so readers see either the old file or a
            // complete new one.
            File.Move(temporaryPath, imagePath, overwrite: true);
        }
        catch
        {
            // The exception is rethrown after cleanup, so callers skip adding the entry for an
            // image that was never saved.
            TryDeleteTemporaryFile(temporaryPath, "still-session image temp file");
            throw;
        }
    }

    private void WriteManifestAtomically(string resolvedSessionDirectory)
    {
        var manifestPath = GetManifestPath(resolvedSessionDirectory);
        Directory.CreateDirectory(resolvedSessionDirectory);

        // The manifest gets a copy of the current list, so later changes to the list do not affect
        // the JSON being written.
        var manifest = new SessionManifest([.. _persistedCaptures]);
        var manifestJson = JsonSerializer.Serialize(manifest, SerializerOptions);

        var temporaryManifestPath = manifestPath + ".tmp";
        try
        {
            File.WriteAllText(temporaryManifestPath, manifestJson);
            File.Move(temporaryManifestPath, manifestPath, overwrite: true);
        }
        catch
        {
            TryDeleteTemporaryFile(temporaryManifestPath, "still-session manifest temp file");
            throw;
        }
    }

    private static void DeleteOrphanedCaptureFiles(string resolvedSessionDirectory, IEnumerable<string> retainedFiles)
    {
        if (!Directory.Exists(resolvedSessionDirectory))
        {
            return;
        }

        // Names are compared case-insensitively, and only top-level PNGs are considered, so other
        // files in the folder are kept.
        var retainedSet = new HashSet<string>(retainedFiles, StringComparer.OrdinalIgnoreCase);
        foreach (var filePath in Directory.EnumerateFiles(resolvedSessionDirectory, "*.png", SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(filePath);
            if (retainedSet.Contains(fileName))
            {
                continue;
            }

            try
            {
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                RunLog.Error(nameof(StillCaptureSessionPersistenceService), $"Deleting orphaned still-session image '{filePath}' failed.", ex);
            }
        }

        // Also sweeps any .tmp file left over from an interrupted write.
        DeleteStaleTemporaryFiles(resolvedSessionDirectory);
    }

    private static void DeleteStaleTemporaryFiles(string resolvedSessionDirectory)
    {
        if (!Directory.Exists(resolvedSessionDirectory))
        {
            return;
        }

        foreach (var filePath in Directory.EnumerateFiles(resolvedSessionDirectory, "*.tmp", SearchOption.TopDirectoryOnly))
        {
            TryDeleteTemporaryFile(filePath, "stale still-session temp file");
        }
    }

    private string ResolveAndEnsureSessionDirectory(string? sessionDirectory)
    {
        var resolvedSessionDirectory = ResolveSessionDirectory(sessionDirectory);
        _resolvedSessionDirectory = resolvedSessionDirectory;
        // Writes need the folder to exist; Clear and Load only resolve the folder and never create
        // it.
        Directory.CreateDirectory(resolvedSessionDirectory);
        return resolvedSessionDirectory;
    }

    private static string GetManifestPath(string resolvedSessionDirectory) => Path.Combine(resolvedSessionDirectory, ManifestFileName);

    /// <summary>
    /// The order of choice is an explicit argument, then the last folder used, then
    /// LocalApplicationData\Dallario\still-session, then a folder under the application base
    /// directory. A whitespace-only argument counts as absent.
    /// </summary>
    private string ResolveSessionDirectory(string? sessionDirectory)
    {
        if (!string.IsNullOrWhiteSpace(sessionDirectory))
        {
            return sessionDirectory;
        }

        if (!string.IsNullOrWhiteSpace(_resolvedSessionDirectory))
        {
            return _resolvedSessionDirectory;
        }

        var localApplicationDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(localApplicationDataDirectory))
        {
            return Path.Combine(localApplicationDataDirectory, "Dallario", SessionDirectoryName);
        }

        return Path.Combine(AppContext.BaseDirectory, SessionDirectoryName);
    }

    private static string CreateCaptureFileName(DateTimeOffset capturedAt)
    {
        // Millisecond time plus a 32-digit GUID keeps two captures taken in the same millisecond
        // from sharing a file name; the invariant culture keeps the digits and separators the same
        // on every machine.
        return string.Create(CultureInfo.InvariantCulture, $"capture-{capturedAt:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}.png");
    }

    private static void TryDeleteTemporaryFile(string temporaryPath, string kind)
    {
        // Never throws: a missing file is skipped, and a failed delete is only logged.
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
            RunLog.Error(nameof(StillCaptureSessionPersistenceService), $"Deleting {kind} '{temporaryPath}' failed.", ex);
        }
    }

    private sealed record SessionManifest(IReadOnlyList<PersistedCaptureEntry> Captures);

    /// <summary>
    /// FileName is a bare file name, joined with the session folder on load, so the folder can be
    /// moved as a whole.
    /// </summary>
    private sealed record PersistedCaptureEntry(
        string FileName,
        CaptureMode Mode,
        int X,
        int Y,
        int Width,
        int Height,
        DateTimeOffset CapturedAt,
        CaptureContextMetadata? ContextMetadata = null);
}
