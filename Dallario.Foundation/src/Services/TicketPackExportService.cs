/*
 * Builds a ZIP ticket pack from one export request: the current still image is always written, and
 * a comparison still, OCR text and an HTML guide are added when the request has them, each as its
 * own entry. Export checks the target path and then writes the whole archive inside the callback
 * it passes to AtomicLocalExportPublishService.WriteFile, which supplies the staged path. Entry
 * paths are appended to a payload list as their entries are written, so the manifest lists what
 * the archive holds. A JSON manifest and a plain-text summary built from it are written last, and
 * every entry is stamped with the request's export time.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario.Services;

public sealed class TicketPackExportService
{
    /// <summary>
    /// Written into the manifest so readers of a pack can tell which manifest layout they are
    /// parsing.
    /// </summary>
    internal const int SchemaVersion = 1;
    /// <summary>
    /// Each path serves as both the ZIP entry name and the manifest's Path and Payloads value, so
    /// changing one here changes both together.
    /// </summary>
    internal const string ManifestEntryPath = "manifest.json";
    internal const string SummaryEntryPath = "summary.txt";
    internal const string CurrentStillEntryPath = "current/current-still.png";
    internal const string ComparisonStillEntryPath = "compare/comparison-still.png";
    internal const string OcrEntryPath = "ocr/extracted-text.txt";
    internal const string GuideEntryPath = "guide/session-guide.html";

    /// <summary>
    /// Indented output keeps manifest.json readable when a pack is opened by hand.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly CaptureFileService _captureFileService;
    private readonly GuidePackagingService _guidePackagingService;

    public TicketPackExportService(CaptureFileService captureFileService, GuidePackagingService guidePackagingService)
    {
        _captureFileService = captureFileService ?? throw new ArgumentNullException(nameof(captureFileService));
        _guidePackagingService = guidePackagingService
            ?? throw new ArgumentNullException(nameof(guidePackagingService));
    }

    public string CreateDefaultFileName(DateTimeOffset capturedAt)
    {
        // Invariant formatting keeps the digits and separators the same under every UI culture,
        // e.g. 2024-03-05 14:07:09 gives dallario-ticket-pack-20240305-140709.zip.
        return FormattableString.Invariant($"dallario-ticket-pack-{capturedAt:yyyyMMdd-HHmmss}.zip");
    }

    public void Export(TicketPackExportRequest request, string zipPath)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrWhiteSpace(zipPath))
        {
            throw new ArgumentException("A target ZIP path is required.", nameof(zipPath));
        }

        // GetDirectoryName yields null or empty for a bare file name such as "pack.zip" or a root
        // path, so those are rejected here rather than resolved against the working directory.
        var directory = Path.GetDirectoryName(zipPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("The ticket-pack ZIP path must include a target directory.");
        }

        // Creates any missing folders and does nothing if the directory already exists.
        Directory.CreateDirectory(directory);
        // Seeded with the current still because that entry is written unconditionally; optional
        // paths follow in the order their entries are added: comparison, OCR, guide.
        var payloads = new List<string>
        {
            CurrentStillEntryPath
        };

        AtomicLocalExportPublishService.WriteFile(zipPath, stagedZipPath =>
        {
            using var stream = File.Create(stagedZipPath);
            // With leaveOpen false, disposing the archive also closes the file; the ZIP is only
            // complete once both usings end with the callback.
            using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: false);

            AddPngEntry(archive, CurrentStillEntryPath, request.CurrentStillImage, request.ExportedAt);

            if (request.HasComparisonCapture)
            {
                AddPngEntry(archive, ComparisonStillEntryPath, request.ComparisonStillImage, request.ExportedAt);
                payloads.Add(ComparisonStillEntryPath);
            }

            if (request.HasOcrText)
            {
                // The entry holds LF-only text with trailing whitespace removed, while the
                // manifest's CharacterCount below takes the length of the unnormalized OcrText.
                AddTextEntry(archive, OcrEntryPath, NormalizeText(request.OcrText), request.ExportedAt);
                payloads.Add(OcrEntryPath);
            }

            if (request.HasGuide)
            {
                var guideDocument = _guidePackagingService.CreateHtmlGuideDocument(
                    request.GuideSteps,
                    request.GuideDocumentTitle,
                    request.GuideDocumentSubtitle);
                AddTextEntry(archive, GuideEntryPath, guideDocument, request.ExportedAt);
                payloads.Add(GuideEntryPath);
            }

            // Built after the payload entries so the payload list is final; a missing comparison
            // summary becomes an empty string and a missing OCR summary falls back to fixed text.
            var manifest = new TicketPackManifest(
                SchemaVersion,
                request.ExportedAt,
                new TicketPackCaptureManifest(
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
                    ? new TicketPackCaptureManifest(
                        request.ComparisonCapture.Mode.ToString(),
                        request.ComparisonCapture.CapturedAt,
                        request.ComparisonCapture.Bounds,
                        request.ComparisonStillImage.PixelWidth,
                        request.ComparisonStillImage.PixelHeight,
                        request.ComparisonSummary ?? string.Empty,
                        ComparisonStillEntryPath,
                        "session-comparison-still",
                        request.ComparisonCapture.ContextMetadata)
                    : null,
                request.HasOcrText
                    ? new TicketPackOcrManifest(
                        request.OcrSummary ?? "OCR text included.",
                        OcrEntryPath,
                        CountLines(request.OcrText),
                        request.OcrText.Length)
                    : null,
                request.HasGuide
                    ? new TicketPackGuideManifest(
                        request.GuideDocumentTitle,
                        request.GuideDocumentSubtitle,
                        request.GuideSteps.Count,
                        GuideEntryPath)
                    : null,
                payloads);

            // The summary is rendered from this same manifest object, so both files describe
            // identical content.
            AddTextEntry(archive, ManifestEntryPath, JsonSerializer.Serialize(manifest, SerializerOptions), request.ExportedAt);
            AddTextEntry(archive, SummaryEntryPath, BuildSummaryDocument(manifest), request.ExportedAt);
        });
    }

    /// <summary>
    /// The PNG is encoded into a memory buffer first, then copied into the entry stream.
    /// </summary>
    private void AddPngEntry(ZipArchive archive, string entryPath, BitmapSource image, DateTimeOffset exportedAt)
    {
        var entry = archive.CreateEntry(entryPath, CompressionLevel.Optimal);
        entry.LastWriteTime = exportedAt;

        using var pngBuffer = new MemoryStream();
        _captureFileService.SaveAsPng(image, pngBuffer);
        // The buffer must be rewound after encoding, or CopyTo would start at the end and write an
        // empty entry.
        pngBuffer.Position = 0;

        using var destination = entry.Open();
        pngBuffer.CopyTo(destination);
    }

    private static void AddTextEntry(ZipArchive archive, string entryPath, string content, DateTimeOffset exportedAt)
    {
        var entry = archive.CreateEntry(entryPath, CompressionLevel.Optimal);
        entry.LastWriteTime = exportedAt;
        // UTF-8 without a byte-order mark; disposing the writer flushes it and closes the entry
        // stream before the next entry is created.
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(content);
    }

    /// <summary>
    /// Produces one labelled line per section, writing "not included" for absent optional parts,
    /// followed by a dash-prefixed line for each payload path.
    /// </summary>
    private static string BuildSummaryDocument(TicketPackManifest manifest)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Dallario Local Ticket Pack");
        builder.Append("Exported: ");
        // Converted to the exporting machine's local time for display, while the manifest keeps
        // the original offset.
        builder.AppendLine(manifest.ExportedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        builder.Append("Current still: ");
        builder.AppendLine(manifest.CurrentStill.Summary);

        // Context lines are written only when a source summary is present and not blank.
        if (!string.IsNullOrWhiteSpace(manifest.CurrentStill.Context?.SourceSummary))
        {
            builder.Append("Current context: ");
            builder.AppendLine(manifest.CurrentStill.Context!.SourceSummary);
        }

        builder.Append("Comparison capture: ");
        builder.AppendLine(manifest.ComparisonStill is null ? "not included" : manifest.ComparisonStill.Summary);

        if (!string.IsNullOrWhiteSpace(manifest.ComparisonStill?.Context?.SourceSummary))
        {
            builder.Append("Comparison context: ");
            builder.AppendLine(manifest.ComparisonStill!.Context!.SourceSummary);
        }

        builder.Append("OCR text: ");
        builder.AppendLine(manifest.Ocr is null ? "not included" : manifest.Ocr.Summary);

        builder.Append("Guide: ");
        builder.AppendLine(manifest.Guide is null ? "not included" : $"{manifest.Guide.StepCount} steps included");

        builder.AppendLine("Payloads:");
        foreach (var payload in manifest.Payloads)
        {
            builder.Append("- ");
            builder.AppendLine(payload);
        }

        // Strips the trailing newline left by the final AppendLine.
        return builder.ToString().TrimEnd();
    }

    private static string NormalizeText(string value)
    {
        // Only CRLF pairs are converted, so a lone CR stays in the text.
        return value.Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd();
    }

    private static int CountLines(string value)
    {
        // Counts lines after normalizing, e.g. "a\r\nb\r\n" becomes "a\nb" and gives 2; an empty
        // string still splits into one element and counts as 1.
        return NormalizeText(value).Split('\n').Length;
    }

    /// <summary>
    /// Serialized with System.Text.Json's defaults apart from indentation, so property names stay
    /// as declared and absent optional sections are written as null.
    /// </summary>
    internal sealed record TicketPackManifest(
        int SchemaVersion,
        DateTimeOffset ExportedAt,
        TicketPackCaptureManifest CurrentStill,
        TicketPackCaptureManifest? ComparisonStill,
        TicketPackOcrManifest? Ocr,
        TicketPackGuideManifest? Guide,
        IReadOnlyList<string> Payloads);

    /// <summary>
    /// Kind is set in Export to "visible-current-still" or "session-comparison-still", telling the
    /// two stills apart.
    /// </summary>
    internal sealed record TicketPackCaptureManifest(
        string Mode,
        DateTimeOffset CapturedAt,
        System.Windows.Int32Rect Bounds,
        int PixelWidth,
        int PixelHeight,
        string Summary,
        string Path,
        string Kind,
        CaptureContextMetadata Context);

    internal sealed record TicketPackOcrManifest(
        string Summary,
        string Path,
        int LineCount,
        int CharacterCount);

    internal sealed record TicketPackGuideManifest(
        string Title,
        string Subtitle,
        int StepCount,
        string Path);
}
