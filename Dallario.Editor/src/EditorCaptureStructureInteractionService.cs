/*
 * Matches a pointer position in a capture to structure metadata, meaning rectangular frames and
 * point-path outlines, that the editor can target. Frames and outlines from a screen-space
 * window-tree source are shifted into capture-local space by subtracting the snapshot origin. Hit
 * tests and distances therefore use the same space as the point. A frame hit picks the smallest
 * frame that contains the point. For Pen, outlines win first: one the point is inside or near,
 * else one bound to the hit frame. The listing methods return every candidate sorted by area,
 * largest first.
 */
using System.Windows;

namespace Dallario;

internal sealed class EditorCaptureStructureInteractionService
{
    /// <summary>
    /// A source counts as screen-space only when its provider key equals this, ignoring case.
    /// </summary>
    private const string WindowsHwndTreeProviderKey = "windows-hwnd-tree";
    private const string CoordinateSpaceAttributeName = "coordinateSpace";
    private const string CaptureLocalCoordinateSpaceValue = "capture-local";
    /// <summary>
    /// Outline hover tolerance is kept between these two values, in capture pixels.
    /// </summary>
    private const double MinimumOutlineHoverTolerance = 6d;
    private const double MaximumOutlineHoverTolerance = 18d;

    /// <summary>
    /// For tools outside this set, HasToolRelevantMetadata returns false and ResolveCandidate
    /// returns null.
    /// </summary>
    public bool SupportsTool(Dallario.Models.AnnotationTool tool)
    {
        return tool is Dallario.Models.AnnotationTool.Select or
            Dallario.Models.AnnotationTool.Pen or
            Dallario.Models.AnnotationTool.Rectangle or
            Dallario.Models.AnnotationTool.Text or
            Dallario.Models.AnnotationTool.Crop or
            Dallario.Models.AnnotationTool.Magnify or
            Dallario.Models.AnnotationTool.GlyphStamp or
            Dallario.Models.AnnotationTool.NumberedStep or
            Dallario.Models.AnnotationTool.Redaction or
            Dallario.Models.AnnotationTool.Spotlight or
            Dallario.Models.AnnotationTool.Repair;
    }

    /// <summary>
    /// Pen can use outlines or frames; every other supported tool needs at least one frame.
    /// </summary>
    public bool HasToolRelevantMetadata(
        Dallario.Models.CaptureSnapshot? snapshot,
        Dallario.Models.AnnotationTool tool)
    {
        if (!SupportsTool(tool))
        {
            return false;
        }

        var structure = snapshot?.ContextMetadata?.Structure;
        if (structure is null)
        {
            return false;
        }

        return tool switch
        {
            Dallario.Models.AnnotationTool.Pen => structure.Outlines.Count > 0 || structure.Frames.Count > 0,
            _ => structure.Frames.Count > 0
        };
    }

    /// <summary>
    /// Returns null for an unsupported tool, a snapshot without structure or no match. Tools other
    /// than Pen only ever get the smallest containing frame.
    /// </summary>
    public EditorStructureMetadataCandidate? ResolveCandidate(
        Dallario.Models.CaptureSnapshot? snapshot,
        Dallario.Models.AnnotationTool tool,
        Point point)
    {
        if (!SupportsTool(tool))
        {
            return null;
        }

        var structure = snapshot?.ContextMetadata?.Structure;
        if (structure is null || snapshot is null)
        {
            return null;
        }

        // Computed for every tool, because Pen uses the frame both to find frame-bound outlines
        // and as its final fallback.
        var frameCandidate = ResolveFrameCandidate(snapshot, structure, point);
        if (tool == Dallario.Models.AnnotationTool.Pen)
        {
            // Pen first tries every outline near the point. Failing that, it tries outlines bound
            // to the frame under the point, with no distance limit, before settling for the frame.
            var outlineCandidate = ResolveOutlineCandidate(snapshot, structure, point);
            if (outlineCandidate is not null)
            {
                return outlineCandidate;
            }

            if (frameCandidate is not null)
            {
                var frameBoundOutline = ResolveOutlineCandidateForFrameCandidate(snapshot, frameCandidate, point);
                if (frameBoundOutline is not null)
                {
                    return frameBoundOutline;
                }
            }
        }

        return frameCandidate;
    }

    /// <summary>
    /// Every frame becomes a candidate without hit testing. They are ordered by area descending,
    /// then shallower depth, then ordinal id, so the order is fixed. A missing depth counts as 0.
    /// </summary>
    public IReadOnlyList<EditorStructureMetadataCandidate> ResolveAllFrameCandidates(
        Dallario.Models.CaptureSnapshot? snapshot)
    {
        var structure = snapshot?.ContextMetadata?.Structure;
        if (structure is null || snapshot is null)
        {
            return Array.Empty<EditorStructureMetadataCandidate>();
        }

        // ToDictionary throws on duplicate keys, so every SourceId must be unique.
        var sourcesById = structure.Sources.ToDictionary(static source => source.SourceId, StringComparer.Ordinal);

        return structure.Frames
            .Select(frame => NormalizeFrame(snapshot, frame, sourcesById))
            .Select(static frame =>
            {
                var bounds = ToRect(frame.Bounds);
                return new EditorStructureMetadataCandidate(
                    EditorStructureMetadataCandidateType.Frame,
                    frame.FrameId,
                    bounds,
                    BuildRectanglePath(bounds),
                    frame.Kind,
                    frame.Label,
                    frame.Confidence,
                    frame.Depth ?? 0);
            })
            .OrderByDescending(static candidate => candidate.Bounds.Width * candidate.Bounds.Height)
            .ThenBy(static candidate => candidate.SpecificityDepth)
            .ThenBy(static candidate => candidate.TargetId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Outlines with fewer than two points have no segment and are dropped. Each candidate's Label
    /// holds the outline's FrameId, which ResolveOutlineCandidateForFrameCandidate matches against
    /// frame ids.
    /// </summary>
    public IReadOnlyList<EditorStructureMetadataCandidate> ResolveAllOutlineCandidates(
        Dallario.Models.CaptureSnapshot? snapshot)
    {
        var structure = snapshot?.ContextMetadata?.Structure;
        if (structure is null || snapshot is null)
        {
            return Array.Empty<EditorStructureMetadataCandidate>();
        }

        // Outlines take their frame's depth. A null or unknown FrameId leaves the default of 0,
        // and null is looked up as an empty string because dictionary keys can't be null.
        var frameDepthById = structure.Frames.ToDictionary(
            static frame => frame.FrameId,
            static frame => frame.Depth ?? 0,
            StringComparer.Ordinal);
        var sourcesById = structure.Sources.ToDictionary(static source => source.SourceId, StringComparer.Ordinal);

        return structure.Outlines
            .Select(outline => NormalizeOutline(snapshot, outline, sourcesById))
            .Where(static outline => outline.Points.Count > 1)
            .Select(outline =>
            {
                var bounds = ToRect(outline.Bounds);
                frameDepthById.TryGetValue(outline.FrameId ?? string.Empty, out var specificityDepth);
                return new EditorStructureMetadataCandidate(
                    EditorStructureMetadataCandidateType.Outline,
                    outline.OutlineId,
                    bounds,
                    ToPointPath(outline.Points, outline.IsClosed),
                    outline.Kind,
                    outline.FrameId,
                    outline.Confidence,
                    specificityDepth);
            })
            .OrderByDescending(static candidate => candidate.Bounds.Width * candidate.Bounds.Height)
            .ThenBy(static candidate => candidate.SpecificityDepth)
            .ThenBy(static candidate => candidate.TargetId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// An outline qualifies if the ray-cast test puts the point inside its path or the point lies
    /// within the outline's hover tolerance. Ranking: inside before not, then nearer path, smaller
    /// area, deeper frame, higher confidence.
    /// </summary>
    private EditorStructureMetadataCandidate? ResolveOutlineCandidate(
        Dallario.Models.CaptureSnapshot snapshot,
        Dallario.Models.CaptureStructureMetadata structure,
        Point point)
    {
        return ResolveAllOutlineCandidates(snapshot)
            .Select(candidate =>
            {
                var containsPoint = ContainsPoint(candidate.PathPoints, point);
                var distanceToPath = ComputeMinimumDistanceToPath(candidate.PathPoints, point);
                var hoverTolerance = ComputeOutlineHoverTolerance(candidate.Bounds);

                return new
                {
                    Candidate = candidate,
                    ContainsPoint = containsPoint,
                    DistanceToPath = distanceToPath,
                    IsWithinHoverTolerance = distanceToPath <= hoverTolerance
                };
            })
            .Where(static entry => entry.ContainsPoint || entry.IsWithinHoverTolerance)
            .OrderByDescending(static entry => entry.ContainsPoint)
            .ThenBy(static entry => entry.DistanceToPath)
            .ThenBy(static entry => entry.Candidate.Bounds.Width * entry.Candidate.Bounds.Height)
            .ThenByDescending(static entry => entry.Candidate.SpecificityDepth)
            .ThenByDescending(static entry => entry.Candidate.Confidence ?? 0d)
            .Select(static entry => entry.Candidate)
            .FirstOrDefault();
    }

    /// <summary>
    /// Only outlines whose Label, their FrameId, equals the frame's id are ranked. The order is the
    /// same as ResolveOutlineCandidate but has no tolerance, so a distant outline of that frame can
    /// still be returned.
    /// </summary>
    private EditorStructureMetadataCandidate? ResolveOutlineCandidateForFrameCandidate(
        Dallario.Models.CaptureSnapshot snapshot,
        EditorStructureMetadataCandidate frameCandidate,
        Point point)
    {
        return ResolveAllOutlineCandidates(snapshot)
            .Where(candidate => string.Equals(candidate.Label, frameCandidate.TargetId, StringComparison.Ordinal))
            .Select(candidate =>
            {
                var containsPoint = ContainsPoint(candidate.PathPoints, point);
                var distanceToPath = ComputeMinimumDistanceToPath(candidate.PathPoints, point);
                return new
                {
                    Candidate = candidate,
                    ContainsPoint = containsPoint,
                    DistanceToPath = distanceToPath
                };
            })
            .OrderByDescending(static entry => entry.ContainsPoint)
            .ThenBy(static entry => entry.DistanceToPath)
            .ThenBy(static entry => entry.Candidate.Bounds.Width * entry.Candidate.Bounds.Height)
            .ThenByDescending(static entry => entry.Candidate.SpecificityDepth)
            .ThenByDescending(static entry => entry.Candidate.Confidence ?? 0d)
            .Select(static entry => entry.Candidate)
            .FirstOrDefault();
    }

    /// <summary>
    /// 8% of the shorter side, clamped: 100x300 gives 8, a 40-wide shape gives 3.2 raised to 6, and
    /// 400x500 gives 32 capped to 18. Zero-sized bounds get 6.
    /// </summary>
    private static double ComputeOutlineHoverTolerance(Rect bounds)
    {
        var shortestSide = Math.Min(bounds.Width, bounds.Height);
        if (shortestSide <= 0d)
        {
            return MinimumOutlineHoverTolerance;
        }

        return Math.Clamp(
            shortestSide * 0.08d,
            MinimumOutlineHoverTolerance,
            MaximumOutlineHoverTolerance);
    }

    /// <summary>
    /// Chooses the smallest-area containing frame, breaking ties by greater depth, then higher
    /// confidence.
    /// </summary>
    private static EditorStructureMetadataCandidate? ResolveFrameCandidate(
        Dallario.Models.CaptureSnapshot snapshot,
        Dallario.Models.CaptureStructureMetadata structure,
        Point point)
    {
        var sourcesById = structure.Sources.ToDictionary(static source => source.SourceId, StringComparer.Ordinal);

        return structure.Frames
            .Select(frame => NormalizeFrame(snapshot, frame, sourcesById))
            .Where(normalized => ToRect(normalized.Bounds).Contains(point))
            .Select(frame =>
            {
                var bounds = ToRect(frame.Bounds);

                return new EditorStructureMetadataCandidate(
                    EditorStructureMetadataCandidateType.Frame,
                    frame.FrameId,
                    bounds,
                    BuildRectanglePath(bounds),
                    frame.Kind,
                    frame.Label,
                    frame.Confidence,
                    frame.Depth ?? 0);
            })
            .OrderBy(static candidate => candidate.Bounds.Width * candidate.Bounds.Height)
            .ThenByDescending(static candidate => candidate.SpecificityDepth)
            .ThenByDescending(static candidate => candidate.Confidence ?? 0d)
            .FirstOrDefault();
    }

    /// <summary>
    /// Screen-space frames get a copy with shifted bounds and all other fields carried over; other
    /// frames are returned unchanged.
    /// </summary>
    private static Dallario.Models.CaptureFrameMetadata NormalizeFrame(
        Dallario.Models.CaptureSnapshot snapshot,
        Dallario.Models.CaptureFrameMetadata frame,
        IReadOnlyDictionary<string, Dallario.Models.CaptureStructureSourceMetadata> sourcesById)
    {
        if (!UsesScreenCoordinates(frame.SourceId, sourcesById))
        {
            return frame;
        }

        return new Dallario.Models.CaptureFrameMetadata(
            frame.FrameId,
            frame.SourceId,
            RebaseToCaptureSpace(frame.Bounds, snapshot.Bounds),
            frame.Kind,
            frame.Confidence,
            frame.Label,
            frame.ParentFrameId,
            frame.Depth,
            frame.Tags,
            frame.Attributes);
    }

    /// <summary>
    /// Shifts both bounds and points. With capture origin (100, 50), a point at (130, 80) becomes
    /// (30, 30).
    /// </summary>
    private static Dallario.Models.CaptureOutlineMetadata NormalizeOutline(
        Dallario.Models.CaptureSnapshot snapshot,
        Dallario.Models.CaptureOutlineMetadata outline,
        IReadOnlyDictionary<string, Dallario.Models.CaptureStructureSourceMetadata> sourcesById)
    {
        if (!UsesScreenCoordinates(outline.SourceId, sourcesById))
        {
            return outline;
        }

        var points = outline.Points
            .Select(point => new Dallario.Models.CaptureOutlinePoint(point.X - snapshot.Bounds.X, point.Y - snapshot.Bounds.Y))
            .ToArray();

        return new Dallario.Models.CaptureOutlineMetadata(
            outline.OutlineId,
            outline.SourceId,
            RebaseToCaptureSpace(outline.Bounds, snapshot.Bounds),
            points,
            outline.FrameId,
            outline.Kind,
            outline.Confidence,
            outline.IsClosed);
    }

    /// <summary>
    /// Screen space needs a known source id, the window-tree provider key, and no capture-local
    /// coordinateSpace attribute. A missing attribute therefore means screen space.
    /// </summary>
    private static bool UsesScreenCoordinates(
        string sourceId,
        IReadOnlyDictionary<string, Dallario.Models.CaptureStructureSourceMetadata> sourcesById)
    {
        if (!sourcesById.TryGetValue(sourceId, out var source))
        {
            return false;
        }

        if (!string.Equals(source.ProviderKey, WindowsHwndTreeProviderKey, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !source.Attributes.TryGetValue(CoordinateSpaceAttributeName, out var coordinateSpace) ||
               !string.Equals(coordinateSpace, CaptureLocalCoordinateSpaceValue, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only position changes: (300, 200, 50, 40) in a capture at (100, 150) becomes (200, 50, 50,
    /// 40).
    /// </summary>
    private static Int32Rect RebaseToCaptureSpace(Int32Rect rect, Int32Rect captureBounds)
    {
        return new Int32Rect(
            rect.X - captureBounds.X,
            rect.Y - captureBounds.Y,
            rect.Width,
            rect.Height);
    }

    private static Rect ToRect(Int32Rect rect)
        => new(rect.X, rect.Y, rect.Width, rect.Height);

    /// <summary>
    /// A closed outline of three or more points gets its first point appended, unless already
    /// repeated, so distance checks include the closing segment.
    /// </summary>
    private static IReadOnlyList<Point> ToPointPath(
        IReadOnlyList<Dallario.Models.CaptureOutlinePoint> points,
        bool isClosed)
    {
        var pathPoints = points.Select(point => new Point(point.X, point.Y)).ToList();
        if (isClosed && pathPoints.Count > 2 && pathPoints[0] != pathPoints[^1])
        {
            pathPoints.Add(pathPoints[0]);
        }

        return pathPoints;
    }

    /// <summary>
    /// Repeating the first corner makes consecutive pairs yield all four edges.
    /// </summary>
    private static IReadOnlyList<Point> BuildRectanglePath(Rect bounds)
        => [bounds.TopLeft, bounds.TopRight, bounds.BottomRight, bounds.BottomLeft, bounds.TopLeft];

    /// <summary>
    /// Even-odd ray casting: each edge, including the wrap from last point to first, that crosses a
    /// rightward ray from the point flips the result.
    /// </summary>
    private static bool ContainsPoint(IReadOnlyList<Point> polygon, Point point)
    {
        if (polygon.Count < 3)
        {
            return false;
        }

        var inside = false;
        for (var index = 0; index < polygon.Count; index++)
        {
            var previous = index == 0 ? polygon.Count - 1 : index - 1;
            var current = polygon[index];
            var previousPoint = polygon[previous];

            // Straddling the point's Y guarantees a nonzero divisor. For edge (0,0)-(0,10) and
            // point (-5,5), the edge's X at y=5 is 0, which is right of -5, so it counts.
            var intersects = (current.Y > point.Y) != (previousPoint.Y > point.Y) &&
                             point.X < (previousPoint.X - current.X) * (point.Y - current.Y) / (previousPoint.Y - current.Y) + current.X;
            if (intersects)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Empty paths give infinity, so they never fall within a tolerance; a single point gives plain
    /// distance.
    /// </summary>
    private static double ComputeMinimumDistanceToPath(IReadOnlyList<Point> pathPoints, Point point)
    {
        if (pathPoints.Count == 0)
        {
            return double.PositiveInfinity;
        }

        if (pathPoints.Count == 1)
        {
            return (pathPoints[0] - point).Length;
        }

        var minimumDistance = double.PositiveInfinity;
        for (var index = 1; index < pathPoints.Count; index++)
        {
            var distance = ComputeDistanceToSegment(pathPoints[index - 1], pathPoints[index], point);
            if (distance < minimumDistance)
            {
                minimumDistance = distance;
            }
        }

        return minimumDistance;
    }

    /// <summary>
    /// Projects onto the segment, clamping t to [0, 1]. For segment (0,0)-(10,0) and point (15,3),
    /// t = 1.5 clamps to 1 and the distance is about 5.83.
    /// </summary>
    private static double ComputeDistanceToSegment(Point start, Point end, Point point)
    {
        var segment = end - start;
        var startToPoint = point - start;
        var squaredLength = segment.X * segment.X + segment.Y * segment.Y;
        // A near-zero-length segment is measured as a point, avoiding division by almost zero.
        if (squaredLength <= 1e-6)
        {
            return (point - start).Length;
        }

        var t = (startToPoint.X * segment.X + startToPoint.Y * segment.Y) / squaredLength;
        t = Math.Clamp(t, 0d, 1d);

        var projection = new Point(
            start.X + (segment.X * t),
            start.Y + (segment.Y * t));
        return (projection - point).Length;
    }
}
