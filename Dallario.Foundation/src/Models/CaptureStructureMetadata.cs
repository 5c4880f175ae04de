/*
 * Immutable containers describing structure found in a capture: the sources that contributed data,
 * rectangular frames, and outlines made of points. Frames and outlines refer back to a source
 * through SourceId. A frame can name a parent frame through ParentFrameId, and an outline can name
 * its frame through FrameId; these links are plain strings and nothing here checks them. Every
 * null collection argument is replaced by an empty array or an empty dictionary, so readers never
 * need null checks on collections. No other argument is validated, so ids and kinds may be null or
 * blank.
 */
using System.Windows;

namespace Dallario.Models;

public sealed class CaptureStructureMetadata
{
    public CaptureStructureMetadata(
        IReadOnlyList<CaptureStructureSourceMetadata>? sources = null,
        IReadOnlyList<CaptureFrameMetadata>? frames = null,
        IReadOnlyList<CaptureOutlineMetadata>? outlines = null)
    {
        // A missing list becomes an empty array rather than null, so callers can enumerate without
        // checks.
        Sources = sources ?? Array.Empty<CaptureStructureSourceMetadata>();
        Frames = frames ?? Array.Empty<CaptureFrameMetadata>();
        Outlines = outlines ?? Array.Empty<CaptureOutlineMetadata>();
    }

    public IReadOnlyList<CaptureStructureSourceMetadata> Sources { get; }

    public IReadOnlyList<CaptureFrameMetadata> Frames { get; }

    public IReadOnlyList<CaptureOutlineMetadata> Outlines { get; }
}

/// <summary>
/// One contributor of structure data; its SourceId is the value that frames and outlines store to
/// refer back to it.
/// </summary>
public sealed class CaptureStructureSourceMetadata
{
    public CaptureStructureSourceMetadata(
        string sourceId,
        string providerKey,
        string providerLabel,
        string provenanceKind,
        DateTimeOffset capturedAt,
        string? provenanceSummary = null,
        string? providerVersion = null,
        IReadOnlyList<string>? contributionKinds = null,
        IReadOnlyDictionary<string, string>? attributes = null)
    {
        SourceId = sourceId;
        ProviderKey = providerKey;
        ProviderLabel = providerLabel;
        ProvenanceKind = provenanceKind;
        CapturedAt = capturedAt;
        ProvenanceSummary = provenanceSummary;
        ProviderVersion = providerVersion;
        ContributionKinds = contributionKinds ?? Array.Empty<string>();
        // Missing attributes become an empty dictionary with ordinal, case-sensitive keys. A
        // dictionary supplied by the caller is kept as given, along with its own comparer.
        Attributes = attributes ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public string SourceId { get; }

    public string ProviderKey { get; }

    public string ProviderLabel { get; }

    public string ProvenanceKind { get; }

    public DateTimeOffset CapturedAt { get; }

    public string? ProvenanceSummary { get; }

    public string? ProviderVersion { get; }

    public IReadOnlyList<string> ContributionKinds { get; }

    public IReadOnlyDictionary<string, string> Attributes { get; }
}

/// <summary>
/// A rectangular region tied to a source. Confidence, label, parent and depth are optional, and
/// null means they were not supplied.
/// </summary>
public sealed class CaptureFrameMetadata
{
    public CaptureFrameMetadata(
        string frameId,
        string sourceId,
        Int32Rect bounds,
        string kind,
        double? confidence = null,
        string? label = null,
        string? parentFrameId = null,
        int? depth = null,
        IReadOnlyList<string>? tags = null,
        IReadOnlyDictionary<string, string>? attributes = null)
    {
        FrameId = frameId;
        SourceId = sourceId;
        Bounds = bounds;
        Kind = kind;
        Confidence = confidence;
        Label = label;
        ParentFrameId = parentFrameId;
        Depth = depth;
        Tags = tags ?? Array.Empty<string>();
        // Missing tags and attributes are replaced in the same way as on the source type.
        Attributes = attributes ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public string FrameId { get; }

    public string SourceId { get; }

    public Int32Rect Bounds { get; }

    public string Kind { get; }

    public double? Confidence { get; }

    public string? Label { get; }

    public string? ParentFrameId { get; }

    public int? Depth { get; }

    public IReadOnlyList<string> Tags { get; }

    public IReadOnlyDictionary<string, string> Attributes { get; }
}

public sealed class CaptureOutlineMetadata
{
    /// <summary>
    /// Kind defaults to "outline" and IsClosed to true, so a caller passing only points gets a
    /// closed shape. Bounds is stored separately and is not derived from Points.
    /// </summary>
    public CaptureOutlineMetadata(
        string outlineId,
        string sourceId,
        Int32Rect bounds,
        IReadOnlyList<CaptureOutlinePoint> points,
        string? frameId = null,
        string kind = "outline",
        double? confidence = null,
        bool isClosed = true)
    {
        OutlineId = outlineId;
        SourceId = sourceId;
        Bounds = bounds;
        // Null points become an empty list, so a closed outline may hold no points at all.
        Points = points ?? Array.Empty<CaptureOutlinePoint>();
        FrameId = frameId;
        Kind = kind;
        Confidence = confidence;
        IsClosed = isClosed;
    }

    public string OutlineId { get; }

    public string SourceId { get; }

    public Int32Rect Bounds { get; }

    public IReadOnlyList<CaptureOutlinePoint> Points { get; }

    public string? FrameId { get; }

    public string Kind { get; }

    public double? Confidence { get; }

    public bool IsClosed { get; }
}

/// <summary>
/// Coordinates are doubles, which allows sub-pixel positions, unlike the integer Bounds.
/// </summary>
public sealed record CaptureOutlinePoint(double X, double Y);
