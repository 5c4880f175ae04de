namespace Dallario.Models;

/// <summary>
/// One recent file or folder. Data only: RecentWorkspaceService normalises the path, keeps the pin
/// state and checks that the artifact still exists.
/// </summary>
public sealed record RecentWorkspaceArtifact(
    string Path,
    RecentWorkspaceArtifactKind Kind,
    DateTimeOffset LastAccessedAt,
    bool IsPinned,
    RecentWorkspaceArtifactMetadata? Metadata);

/// <summary>
/// Searchable text for a recent artifact, plus links to its raw and edited siblings.
/// </summary>
public sealed record RecentWorkspaceArtifactMetadata(
    string? TitleText,
    string? SummaryText,
    string? WindowTitle,
    string? AnnotationText,
    string? OcrText,
    string? TagText,
    string? CaseText,
    RecentWorkspaceArtifactRole Role = RecentWorkspaceArtifactRole.Standard,
    string? RelatedRawArtifactPath = null,
    string? RelatedEditedArtifactPath = null);
