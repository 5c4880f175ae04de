/*
 * Writes one capture session as a folder of files: the current still as PNG, plus an optional
 * comparison still, OCR text and three HTML guide documents, followed by a JSON manifest and a
 * plain-text summary. Export passes a callback to PublishDirectory, and that callback writes every
 * entry under the staging directory path it receives. As each entry is written, its relative path
 * is appended to a payload list. The manifest is built from that list, so the manifest and summary
 * are written last. CreateExportDirectoryPath picks a target folder name from the capture time and
 * adds a numeric suffix when the name is already taken.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Dallario.Models;

namespace Dallario.Services;

public sealed class CaseFolderExportService
{
    internal const int SchemaVersion = 1;
    /// <summary>
    /// Entry paths are relative to the export folder and always use '/'. EnsureTargetPath converts
    /// them for the file system, and the manifest records the same strings unchanged.
    /// </summary>
    internal const string ManifestEntryPath = "manifest.json";
    internal const string SummaryEntryPath = "summary.txt";
    internal const string CurrentStillEntryPath = "current/current-still.png";
    internal const string ComparisonStillEntryPath = "compare/comparison-still.png";
    internal const string OcrEntryPath = "ocr/extracted-text.txt";
    internal const string GuideEntryPath = "guide/session-guide.html";
    internal const string ChecklistEntryPath = "guide/session-checklist.html";
    internal const string AppendixEntryPath = "guide/session-appendix.html";

    /// <summary>
    /// Indented output keeps manifest.json readable, and the static field lets every export share
    /// one options object.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly CaptureFileService _captureFileService;
    private readonly GuidePackagingService _guidePackagingService;

    public CaseFolderExportService(
        CaptureFileService captureFileService,
        GuidePackagingService guidePackagingService)
    {
        _captureFileService = captureFileService ?? throw new ArgumentNullException(nameof(captureFileService));
        _guidePackagingService = guidePackagingService ?? throw new ArgumentNullException(nameof(guidePackagingService));
    }

    public string CreateDefaultFolderName(DateTimeOffset capturedAt)
    {
        // Invariant culture and a fixed 24-hour pattern keep the name free of culture-specific
        // digits and separators, so names sort by time. The offset is not part of the name, so the
        // clock time is read in capturedAt's own offset.
        return $"dallario-case-folder-{capturedAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}";
    }

    public string CreateExportDirectoryPath(string parentDirectory, DateTimeOffset capturedAt)
    {
        if (string.IsNullOrWhiteSpace(parentDirectory))
        {
            throw new ArgumentException("A parent directory is required.", nameof(parentDirectory));
        }

        // Creating the parent first means the existence checks below run against a real directory.
        // CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(parentDirectory);

        var baseName = CreateDefaultFolderName(capturedAt);
        var candidatePath = Path.Combine(parentDirectory, baseName);
        // This only checks whether the path exists and never creates the chosen directory. Two
        // calls made before any export can therefore return the same path.
        if (!Directory.Exists(candidatePath))
        {
            return candidatePath;
        }

        // Suffixes start at 2, so the unsuffixed name counts as the first one. For example, if the
        // base name and base-2 both exist, the loop returns base-3. The loop ends only when it
        // finds a free name.
        var suffix = 2;
        while (true)
        {
            candidatePath = Path.Combine(parentDirectory, $"{baseName}-{suffix}");
            if (!Directory.Exists(candidatePath))
            {
                return candidatePath;
            }

            suffix++;
        }
    }

    public void Export(TicketPackExportRequest request, string directoryPath)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            throw new ArgumentException("A target directory is required.", nameof(directoryPath));
        }

        AtomicLocalExportPublishService.PublishDirectory(
            directoryPath,
            stagingDirectoryPath =>
            {
                // The current still is always written, so it is listed first. Later entries are
                // appended in the order they are written, and the summary's Payloads section keeps
                // that order.
                var payloads = new List<string> { CurrentStillEntryPath };

                AddPngEntry(stagingDirectoryPath, CurrentStillEntryPath, request.CurrentStillImage);
                if (request.HasComparisonCapture)
                {
                    // The comparison image is dereferenced only when HasComparisonCapture is true.
                    AddPngEntry(stagingDirectoryPath, ComparisonStillEntryPath, request.ComparisonStillImage!);
                    payloads.Add(ComparisonStillEntryPath);
                }

                if (request.HasOcrText)
                {
                    // The file gets the text with CRLF turned into LF and trailing whitespace
                    // trimmed. The manifest below records the length of the raw OcrText, so
                    // CharacterCount can differ from the written file's length.
                    AddTextEntry(stagingDirectoryPath, OcrEntryPath, NormalizeText(request.OcrText));
                    payloads.Add(OcrEntryPath);
                }

                // The three guide documents are written together or not at all, and all are built
                // from the same steps, title and subtitle.
                var guideArtifacts = new List<CaseFolderGuideArtifactManifest>();
                if (request.HasGuide)
                {
                    AddGuideArtifact(
                        stagingDirectoryPath,
                        request,
                        GuideEntryPath,
                        "guide-html",
                        _guidePackagingService.CreateHtmlGuideDocument,
                        guideArtifacts,
                        payloads);
                    AddGuideArtifact(
                        stagingDirectoryPath,
                        request,
                        ChecklistEntryPath,
                        "checklist-html",
                        _guidePackagingService.CreateHtmlChecklistDocument,
                        guideArtifacts,
                        payloads);
                    AddGuideArtifact(
                        stagingDirectoryPath,
                        request,
                        AppendixEntryPath,
                        "appendix-html",
                        _guidePackagingService.CreateHtmlAppendixDocument,
                        guideArtifacts,
                        payloads);
                }

                // The manifest is built only after every payload is written, so its Payloads list
                // matches the files already staged. The manifest and summary files themselves are
                // not listed in it.
                var manifest = new CaseFolderManifest(
                    SchemaVersion,
                    request.ExportedAt,
                    new CaseFolderCaptureManifest(
                        request.CurrentCapture.Mode.ToString(),
                        request.CurrentCapture.CapturedAt,
                        request.CurrentCapture.Bounds,
                        request.CurrentStillImage.PixelWidth,
                        request.CurrentStillImage.PixelHeight,
                        request.CurrentStillSummary,
                        CurrentStillEntryPath,
                        "visible-current-still",
                        request.CurrentCapture.ContextMetadata),
                    request.HasComparisonCapture
                        ? new CaseFolderCaptureManifest(
                            request.ComparisonCapture!.Mode.ToString(),
                            request.ComparisonCapture.CapturedAt,
                            request.ComparisonCapture.Bounds,
                            request.ComparisonStillImage!.PixelWidth,
                            request.ComparisonStillImage.PixelHeight,
                            request.ComparisonSummary ?? string.Empty,
                            ComparisonStillEntryPath,
                            "session-comparison-still",
                            request.ComparisonCapture.ContextMetadata)
                        : null,
                    request.HasOcrText
                        ? new CaseFolderOcrManifest(
                            request.OcrSummary ?? "OCR text included.",
                            OcrEntryPath,
                            CountLines(request.OcrText),
                            request.OcrText.Length)
                        : null,
                    guideArtifacts,
                    payloads);

                // Both text entries are written inside the callback, so they land in the staging
                // directory together with the payloads.
                AddTextEntry(stagingDirectoryPath, ManifestEntryPath, JsonSerializer.Serialize(manifest, SerializerOptions));
                AddTextEntry(stagingDirectoryPath, SummaryEntryPath, BuildSummaryDocument(manifest));
            });
    }

    private void AddGuideArtifact(
        string directoryPath,
        TicketPackExportRequest request,
        string entryPath,
        string kind,
        Func<IReadOnlyList<GuideExportStep>, string, string, string> documentFactory,
        ICollection<CaseFolderGuideArtifactManifest> guideArtifacts,
        ICollection<string> payloads)
    {
        // The factory receives the steps, title and subtitle in that order. The artifact's Name is
        // the file name alone: for example, guide/session-guide.html gives session-guide.html.
        var document = documentFactory(request.GuideSteps, request.GuideDocumentTitle, request.GuideDocumentSubtitle);
        AddTextEntry(directoryPath, entryPath, document);
        guideArtifacts.Add(new CaseFolderGuideArtifactManifest(
            Path.GetFileName(entryPath),
            entryPath,
            kind,
            request.GuideDocumentTitle,
            request.GuideDocumentSubtitle,
            request.GuideSteps.Count));
        payloads.Add(entryPath);
    }

    private void AddPngEntry(string directoryPath, string relativePath, System.Windows.Media.Imaging.BitmapSource image)
    {
        var targetPath = EnsureTargetPath(directoryPath, relativePath);
        // PNG encoding is delegated to the capture file service, which receives the full platform
        // path.
        _captureFileService.SaveAsPng(image, targetPath);
    }

    private static void AddTextEntry(string directoryPath, string relativePath, string content)
    {
        var targetPath = EnsureTargetPath(directoryPath, relativePath);
        // UTF8Encoding(false) writes no byte-order mark, so the files start directly with their
        // content.
        File.WriteAllText(targetPath, content, new UTF8Encoding(false));
    }

    private static string EnsureTargetPath(string directoryPath, string relativePath)
    {
        // For example, on Windows "ocr/extracted-text.txt" becomes "ocr\extracted-text.txt" under
        // directoryPath, and the ocr subfolder is created before the caller writes the file.
        var targetPath = Path.Combine(directoryPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
        var parentDirectory = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrWhiteSpace(parentDirectory))
        {
            Directory.CreateDirectory(parentDirectory);
        }

        return targetPath;
    }

    private static string BuildSummaryDocument(CaseFolderManifest manifest)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Dallario Local Case Folder");
        // The summary shows ExportedAt in the machine's local time without an offset, whereas the
        // JSON manifest keeps the DateTimeOffset with its offset.
        builder.Append("Exported: ").AppendLine(manifest.ExportedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        builder.Append("Current still: ").AppendLine(manifest.CurrentStill.Summary);
        // A context line appears only when SourceSummary has non-whitespace text. The
        // null-conditional access covers a missing context.
        if (!string.IsNullOrWhiteSpace(manifest.CurrentStill.Context?.SourceSummary))
        {
            builder.Append("Current context: ").AppendLine(manifest.CurrentStill.Context.SourceSummary);
        }

        builder.Append("Comparison capture: ").AppendLine(manifest.ComparisonStill is null ? "not included" : manifest.ComparisonStill.Summary);
        if (!string.IsNullOrWhiteSpace(manifest.ComparisonStill?.Context?.SourceSummary))
        {
            builder.Append("Comparison context: ").AppendLine(manifest.ComparisonStill.Context.SourceSummary);
        }

        builder.Append("OCR text: ").AppendLine(manifest.Ocr is null ? "not included" : manifest.Ocr.Summary);
        builder.Append("Guide artifacts: ")
            .AppendLine(manifest.GuideArtifacts.Count == 0
                ? "not included"
                : string.Join(", ", manifest.GuideArtifacts.Select(artifact => artifact.Name)));
        builder.AppendLine("Payloads:");
        foreach (var payload in manifest.Payloads)
        {
            builder.Append("- ").AppendLine(payload);
        }

        // TrimEnd drops the line break left by the final AppendLine.
        return builder.ToString().TrimEnd();
    }

    private static string NormalizeText(string value)
    {
        // Only CRLF pairs are converted, so a lone CR stays in the text.
        return value.Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd();
    }

    private static int CountLines(string value)
    {
        // For example, "a\r\nb\r\n" normalizes to "a\nb" and splits into 2 lines. An empty string
        // still yields one element, so it counts as 1 line.
        return NormalizeText(value).Split('\n').Length;
    }

    /// <summary>
    /// This record is serialized with default System.Text.Json naming, so the JSON keys match these
    /// property names as declared.
    /// </summary>
    internal sealed record CaseFolderManifest(
        int SchemaVersion,
        DateTimeOffset ExportedAt,
        CaseFolderCaptureManifest CurrentStill,
        CaseFolderCaptureManifest? ComparisonStill,
        CaseFolderOcrManifest? Ocr,
        IReadOnlyList<CaseFolderGuideArtifactManifest> GuideArtifacts,
        IReadOnlyList<string> Payloads);

    /// <summary>
    /// Kind tells the two stills apart, with "visible-current-still" for the current capture and
    /// "session-comparison-still" for the comparison.
    /// </summary>
    internal sealed record CaseFolderCaptureManifest(
        string Mode,
        DateTimeOffset CapturedAt,
        System.Windows.Int32Rect Bounds,
        int PixelWidth,
        int PixelHeight,
        string Summary,
        string Path,
        string Kind,
        CaptureContextMetadata Context);

    internal sealed record CaseFolderOcrManifest(
        string Summary,
        string Path,
        int LineCount,
        int CharacterCount);

    internal sealed record CaseFolderGuideArtifactManifest(
        string Name,
        string Path,
        string Kind,
        string Title,
        string Subtitle,
        int StepCount);
}
