/*
 * Keeps a capped, ordered list of recently used workspace paths in a JSON file, by default in a
 * fixed subfolder of the user's application-data folder. Every change follows the same cycle:
 * LoadCore reads and parses the file, the caller edits the list in memory, and Save removes
 * duplicates, sorts, trims and rewrites the whole file. Plain loads turn read errors into an empty
 * list. Changing calls have LoadCore rethrow non-JSON errors, so an unreadable file is not
 * replaced by a shorter list. Paths are made absolute and compared without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dallario.Models;

namespace Dallario.Services
{
    public sealed class RecentWorkspaceService
    {
        /// <summary>
        /// GetSettingsFilePath joins this name to the resolved settings directory, and both loading
        /// and saving use that one path.
        /// </summary>
        private const string SettingsFileName = "recent-workspace.json";
        /// <summary>
        /// Save applies this cap after sorting, so unpinned entries with the oldest access time are
        /// dropped first. If more than 40 entries are pinned, the oldest pinned ones are dropped
        /// too.
        /// </summary>
        private const int MaxItemCount = 40;

        /// <summary>
        /// Enums are written by member name, so a renamed member stops parsing and ParseEntry skips
        /// that entry.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Meant for display: a missing, malformed or unreadable file gives an empty list rather
        /// than an exception.
        /// </summary>
        public IReadOnlyList<RecentWorkspaceArtifact> Load(string? settingsDirectory = null)
        {
            return LoadCore(settingsDirectory, throwOnReadError: false);
        }

        private IReadOnlyList<RecentWorkspaceArtifact> LoadCore(string? settingsDirectory, bool throwOnReadError)
        {
            var filePath = GetSettingsFilePath(settingsDirectory);
            if (!File.Exists(filePath))
            {
                return Array.Empty<RecentWorkspaceArtifact>();
            }

            // A file that is not a JSON list yields an empty list, and the next save replaces it.
            // A read failure, such as a file that another process holds locked, yields an empty
            // list too, unless throwOnReadError is set; then it is passed on so that no save
            // overwrites the stored list.
            try
            {
                var json = File.ReadAllText(filePath);
                // Reading raw elements instead of DTOs lets each entry fail on its own in
                // ParseEntry. A JSON null document gives null here, which becomes an empty list.
                var entries = JsonSerializer.Deserialize<List<JsonElement>>(json, SerializerOptions);
                if (entries is null || entries.Count == 0)
                {
                    return Array.Empty<RecentWorkspaceArtifact>();
                }

                // The order is pinned first, then newest access, then path. For example, an
                // unpinned entry used today sorts after a pinned one used last year.
                return entries
                    .Select(ParseEntry)
                    .Where(item => item is not null)
                    .Select(item => item!)
                    .OrderByDescending(item => item.IsPinned)
                    .ThenByDescending(item => item.LastAccessedAt)
                    .ThenBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch (Exception exception) when (!throwOnReadError || exception is JsonException)
            {
                return Array.Empty<RecentWorkspaceArtifact>();
            }
        }

        public void TrackArtifact(string artifactPath, RecentWorkspaceArtifactKind kind, string? settingsDirectory = null)
        {
            TrackArtifact(artifactPath, kind, null, settingsDirectory);
        }

        public void TrackArtifact(string artifactPath, RecentWorkspaceArtifactKind kind, RecentWorkspaceArtifactMetadata? metadata, string? settingsDirectory = null)
        {
            // A blank path throws ArgumentException here, before the file is read.
            var normalizedPath = NormalizeArtifactPath(artifactPath);
            var existing = LoadCore(settingsDirectory, throwOnReadError: true);
            var items = existing.Where(item => !PathEquals(item.Path, normalizedPath)).ToList();
            // The earlier entry for the same path passes on its pin state, and its metadata when
            // no new metadata is given.
            var previous = existing.FirstOrDefault(item => PathEquals(item.Path, normalizedPath));

            // The pin state comes only from the stored entry, so tracking never pins or unpins
            // anything. New metadata replaces old metadata only if it still has content after
            // NormalizeMetadata.
            items.Insert(0, new RecentWorkspaceArtifact(
                normalizedPath,
                kind,
                DateTimeOffset.Now,
                previous?.IsPinned == true,
                NormalizeMetadata(metadata) ?? previous?.Metadata));
            Save(items, settingsDirectory);
        }

        /// <summary>
        /// Unlike the overload above, the caller's IsPinned and Kind are stored as given. The
        /// caller's metadata replaces stored metadata even when it is null or empty, because the
        /// previous entry is never consulted.
        /// </summary>
        public void TrackArtifact(RecentWorkspaceArtifact artifact, string? settingsDirectory = null)
        {
            ArgumentNullException.ThrowIfNull(artifact);

            var normalizedPath = NormalizeArtifactPath(artifact.Path);
            var items = LoadCore(settingsDirectory, throwOnReadError: true)
                .Where(item => !PathEquals(item.Path, normalizedPath))
                .ToList();

            items.Insert(0, artifact with
            {
                Path = normalizedPath,
                LastAccessedAt = DateTimeOffset.Now,
                Metadata = NormalizeMetadata(artifact.Metadata)
            });
            Save(items, settingsDirectory);
        }

        /// <summary>
        /// If no stored entry matches, nothing is added, but the list is still rewritten through
        /// Save.
        /// </summary>
        public void SetPinned(string artifactPath, bool isPinned, string? settingsDirectory = null)
        {
            var normalizedPath = NormalizeArtifactPath(artifactPath);
            var items = LoadCore(settingsDirectory, throwOnReadError: true)
                .Select(item => PathEquals(item.Path, normalizedPath)
                    ? item with { IsPinned = isPinned }
                    : item)
                .ToArray();
            Save(items, settingsDirectory);
        }

        /// <summary>
        /// Removing a path that is not stored rewrites the same list.
        /// </summary>
        public void RemoveArtifact(string artifactPath, string? settingsDirectory = null)
        {
            var normalizedPath = NormalizeArtifactPath(artifactPath);
            var items = LoadCore(settingsDirectory, throwOnReadError: true)
                .Where(item => !PathEquals(item.Path, normalizedPath))
                .ToArray();
            Save(items, settingsDirectory);
        }

        /// <summary>
        /// Only the CaseFolder kind is checked as a directory. Every other kind is checked as a
        /// file. The settings file is not read.
        /// </summary>
        public static bool Exists(RecentWorkspaceArtifact artifact)
        {
            ArgumentNullException.ThrowIfNull(artifact);

            return artifact.Kind switch
            {
                RecentWorkspaceArtifactKind.CaseFolder => Directory.Exists(artifact.Path),
                _ => File.Exists(artifact.Path)
            };
        }

        internal string GetSettingsFilePath(string? settingsDirectory = null)
        {
            var resolvedDirectory = ResolveSettingsDirectory(settingsDirectory);
            return Path.Combine(resolvedDirectory, SettingsFileName);
        }

        /// <summary>
        /// Entries with the same path, ignoring case, are merged by keeping the pinned one, or else
        /// the most recent. For example, an older pinned "C:\A" wins over a newer unpinned "c:\a".
        /// The survivors are sorted, cut to MaxItemCount and copied into DTOs.
        /// </summary>
        private void Save(IReadOnlyList<RecentWorkspaceArtifact> items, string? settingsDirectory)
        {
            ArgumentNullException.ThrowIfNull(items);

            var normalizedItems = items
                .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                .Select(group => group
                    .OrderByDescending(item => item.IsPinned)
                    .ThenByDescending(item => item.LastAccessedAt)
                    .First())
                .OrderByDescending(item => item.IsPinned)
                .ThenByDescending(item => item.LastAccessedAt)
                .ThenBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                .Take(MaxItemCount)
                .Select(item => new RecentWorkspaceArtifactDto
                {
                    Path = item.Path,
                    Kind = item.Kind,
                    LastAccessedAt = item.LastAccessedAt,
                    IsPinned = item.IsPinned,
                    Metadata = item.Metadata is null
                        ? null
                        : new RecentWorkspaceArtifactMetadataDto
                        {
                            TitleText = item.Metadata.TitleText,
                            SummaryText = item.Metadata.SummaryText,
                            WindowTitle = item.Metadata.WindowTitle,
                            AnnotationText = item.Metadata.AnnotationText,
                            OcrText = item.Metadata.OcrText,
                            TagText = item.Metadata.TagText,
                            CaseText = item.Metadata.CaseText,
                            Role = item.Metadata.Role,
                            RelatedRawArtifactPath = item.Metadata.RelatedRawArtifactPath,
                            RelatedEditedArtifactPath = item.Metadata.RelatedEditedArtifactPath
                        }
                })
                .ToArray();
            var filePath = GetSettingsFilePath(settingsDirectory);
            // The path always ends in SettingsFileName, so it has a directory part.
            var directory = Path.GetDirectoryName(filePath)!;
            // Creating the directory lets the first save succeed on a fresh profile.
            Directory.CreateDirectory(directory);
            var json = JsonSerializer.Serialize(normalizedItems, SerializerOptions);
            // The whole file is replaced on each save, with no merge against concurrent changes.
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// An entry that fails to parse, such as one holding a renamed enum member, is skipped on
        /// its own, so the other entries are kept.
        /// </summary>
        private static RecentWorkspaceArtifact? ParseEntry(JsonElement entry)
        {
            try
            {
                // A JSON null entry deserializes to null, which MapDto rejects. The ! only
                // silences the compiler.
                return MapDto(entry.Deserialize<RecentWorkspaceArtifactDto>(SerializerOptions)!);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static RecentWorkspaceArtifact? MapDto(RecentWorkspaceArtifactDto dto)
        {
            // Entries without a usable path are dropped.
            if (dto is null || string.IsNullOrWhiteSpace(dto.Path))
            {
                return null;
            }

            try
            {
                // A missing timestamp reads as the default value. It is replaced with the current
                // time, so such an entry sorts as newest until a save writes that time out.
                return new RecentWorkspaceArtifact(
                    NormalizeArtifactPath(dto.Path),
                    dto.Kind,
                    dto.LastAccessedAt == default ? DateTimeOffset.Now : dto.LastAccessedAt,
                    dto.IsPinned,
                    NormalizeMetadata(MapMetadataDto(dto.Metadata)));
            }
            catch
            {
                // GetFullPath can throw for a path that is invalid on this machine. Such an entry
                // is dropped instead of failing the whole list.
                return null;
            }
        }

        /// <summary>
        /// Relative paths resolve against the current working directory. For example, " docs\a.png
        /// " with C:\work as the working directory becomes C:\work\docs\a.png.
        /// </summary>
        private static string NormalizeArtifactPath(string artifactPath)
        {
            if (string.IsNullOrWhiteSpace(artifactPath))
            {
                throw new ArgumentException("An artifact path is required.", nameof(artifactPath));
            }

            return Path.GetFullPath(artifactPath.Trim());
        }

        /// <summary>
        /// This uses the same case-insensitive ordinal rule as Save's grouping, so updates and
        /// merging treat the same entries as equal.
        /// </summary>
        private static bool PathEquals(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        private static RecentWorkspaceArtifactMetadata? MapMetadataDto(RecentWorkspaceArtifactMetadataDto? dto)
        {
            return dto is null
                ? null
                : new RecentWorkspaceArtifactMetadata(
                    dto.TitleText,
                    dto.SummaryText,
                    dto.WindowTitle,
                    dto.AnnotationText,
                    dto.OcrText,
                    dto.TagText,
                    dto.CaseText,
                    dto.Role,
                    dto.RelatedRawArtifactPath,
                    dto.RelatedEditedArtifactPath);
        }

        /// <summary>
        /// Text is trimmed and blank text becomes null. If nothing remains and Role is Standard, the
        /// result is null, so an empty details object never overwrites earlier details in
        /// TrackArtifact.
        /// </summary>
        private static RecentWorkspaceArtifactMetadata? NormalizeMetadata(RecentWorkspaceArtifactMetadata? metadata)
        {
            if (metadata is null)
            {
                return null;
            }

            var titleText = NormalizeText(metadata.TitleText);
            var summaryText = NormalizeText(metadata.SummaryText);
            var windowTitle = NormalizeText(metadata.WindowTitle);
            var annotationText = NormalizeText(metadata.AnnotationText);
            var ocrText = NormalizeText(metadata.OcrText);
            var tagText = NormalizeText(metadata.TagText);
            var caseText = NormalizeText(metadata.CaseText);
            var rawPath = NormalizeOptionalPath(metadata.RelatedRawArtifactPath);
            var editedPath = NormalizeOptionalPath(metadata.RelatedEditedArtifactPath);

            // A Role other than Standard counts as content on its own, so that role is kept even
            // when every text is blank.
            var hasContent = titleText is not null ||
                             summaryText is not null ||
                             windowTitle is not null ||
                             annotationText is not null ||
                             ocrText is not null ||
                             tagText is not null ||
                             caseText is not null ||
                             rawPath is not null ||
                             editedPath is not null ||
                             metadata.Role != RecentWorkspaceArtifactRole.Standard;

            return hasContent
                ? new RecentWorkspaceArtifactMetadata(
                    titleText,
                    summaryText,
                    windowTitle,
                    annotationText,
                    ocrText,
                    tagText,
                    caseText,
                    metadata.Role,
                    rawPath,
                    editedPath)
                : null;
        }

        private static string? NormalizeText(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : value.Trim();
        }

        /// <summary>
        /// Related paths are made absolute like artifact paths. An invalid one throws: MapDto drops
        /// that entry, while TrackArtifact passes the error to its caller.
        /// </summary>
        private static string? NormalizeOptionalPath(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : NormalizeArtifactPath(value);
        }

        /// <summary>
        /// A supplied directory is used exactly as given, without trimming or making it absolute.
        /// </summary>
        private static string ResolveSettingsDirectory(string? settingsDirectory)
        {
            if (!string.IsNullOrWhiteSpace(settingsDirectory))
            {
                return settingsDirectory;
            }

            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "Dallario");
        }

        /// <summary>
        /// Mirrors the file layout with default property names. Missing keys take defaults: an
        /// empty Path makes MapDto drop the entry, and a default LastAccessedAt is replaced by the
        /// current time.
        /// </summary>
        private sealed class RecentWorkspaceArtifactDto
        {
            public string Path { get; init; } = string.Empty;
            public RecentWorkspaceArtifactKind Kind { get; init; }
            public DateTimeOffset LastAccessedAt { get; init; }
            public bool IsPinned { get; init; }
            public RecentWorkspaceArtifactMetadataDto? Metadata { get; init; }
        }

        /// <summary>
        /// Mirrors the stored metadata. A missing Role key reads as the enum's default value before
        /// NormalizeMetadata decides whether anything is kept.
        /// </summary>
        private sealed class RecentWorkspaceArtifactMetadataDto
        {
            public string? TitleText { get; init; }
            public string? SummaryText { get; init; }
            public string? WindowTitle { get; init; }
            public string? AnnotationText { get; init; }
            public string? OcrText { get; init; }
            public string? TagText { get; init; }
            public string? CaseText { get; init; }
            public RecentWorkspaceArtifactRole Role { get; init; }
            public string? RelatedRawArtifactPath { get; init; }
            public string? RelatedEditedArtifactPath { get; init; }
        }
    }
}
