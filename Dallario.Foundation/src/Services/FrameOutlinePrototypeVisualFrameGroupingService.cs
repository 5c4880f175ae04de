using System.Globalization;
using System.Windows;

namespace Dallario.Services;

/// <summary>
/// Adds layout group frames over the raw candidates: a "row-region" for three or more siblings
/// side by side, a "column-region" for three or more stacked siblings, and a "panel-region" for two
/// or more such groups aligned with each other. Siblings share a parent frame and scope. Each
/// candidate joins at most one group; a member's ParentFrameId becomes the group's FrameId and its
/// depth grows by one.
/// </summary>
internal sealed class FrameOutlinePrototypeVisualFrameGroupingService
{
    private const int MinimumLineMembers = 3;
    private const int MinimumPanelGroups = 2;
    /// <summary>
    /// Two siblings line up when their extents across the line overlap by at least 60% of the
    /// smaller one.
    /// </summary>
    private const double MinimumAlignmentOverlap = 0.6;
    /// <summary>
    /// Siblings whose extents across the line differ by more than twice are not one line.
    /// </summary>
    private const double MaximumCrossSizeRatio = 2.0;
    /// <summary>
    /// Along the line, neighbours may overlap by at most 10% of the smaller one and sit at most
    /// twice the larger cross extent apart.
    /// </summary>
    private const double MaximumAlongOverlap = 0.1;
    private const double MaximumGapToCrossSize = 2.0;
    /// <summary>
    /// Candidates covering more than a quarter of the image are containers, not line members.
    /// </summary>
    private const double MaximumMemberAreaRatio = 0.25;

    /// <summary>
    /// Only content kinds are grouped. Window structure (header, dialog body, sidebar, toolbar) and
    /// people stay ungrouped, so the people and overlay profiles still see ungrouped scenes.
    /// </summary>
    private static readonly HashSet<string> GroupableKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "text-block",
        "element",
        "button",
        "input-field",
        "image-block",
        "card",
        "panel",
    };

    public IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> Compose(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates,
        int imageWidth,
        int imageHeight)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        if (candidates.Count == 0 || imageWidth <= 0 || imageHeight <= 0)
        {
            return candidates;
        }

        var imageArea = (double)imageWidth * imageHeight;
        var composed = candidates.ToList();
        var groups = new List<GroupNode>();
        var nextGroupId = 1;

        var siblingSets = Enumerable.Range(0, candidates.Count)
            .Where(index => GroupableKinds.Contains(candidates[index].Kind)
                && candidates[index].Bounds.Width > 0
                && candidates[index].Bounds.Height > 0
                && (double)candidates[index].Bounds.Width * candidates[index].Bounds.Height / imageArea <= MaximumMemberAreaRatio)
            .GroupBy(index => (candidates[index].ParentFrameId ?? string.Empty, candidates[index].ScopeKind ?? string.Empty));

        foreach (var siblingSet in siblingSets)
        {
            var members = siblingSet.ToArray();
            if (members.Length < MinimumLineMembers)
            {
                continue;
            }

            // The axis that gathers more members is grouped first; its leftovers may still form
            // lines along the other axis.
            var rows = FindLines(candidates, members, horizontal: true);
            var columns = FindLines(candidates, members, horizontal: false);
            var rowsFirst = rows.Sum(line => line.Length) >= columns.Sum(line => line.Length);
            var primaryLines = rowsFirst ? rows : columns;
            var used = primaryLines.SelectMany(line => line).ToHashSet();
            var secondaryLines = FindLines(candidates, members.Where(index => !used.Contains(index)).ToArray(), horizontal: !rowsFirst);

            var primaryGroups = new List<GroupNode>();
            foreach (var line in primaryLines)
            {
                primaryGroups.Add(CreateLineGroup(candidates, line, rowsFirst, ref nextGroupId));
            }

            var secondaryGroups = new List<GroupNode>();
            foreach (var line in secondaryLines)
            {
                secondaryGroups.Add(CreateLineGroup(candidates, line, !rowsFirst, ref nextGroupId));
            }

            groups.AddRange(ComposePanels(primaryGroups, rowsFirst, ref nextGroupId));
            groups.AddRange(secondaryGroups);
        }

        if (groups.Count == 0)
        {
            return candidates;
        }

        foreach (var group in groups)
        {
            AppendGroup(candidates, composed, group, parentFrameId: null, depthShift: 0, imageWidth, imageHeight);
        }

        return composed;
    }

    /// <summary>
    /// Links every pair of siblings that line up along the axis and returns the linked sets of at
    /// least three, each ordered along the axis.
    /// </summary>
    private static List<int[]> FindLines(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates,
        IReadOnlyList<int> members,
        bool horizontal)
    {
        var lines = new List<int[]>();
        if (members.Count < MinimumLineMembers)
        {
            return lines;
        }

        foreach (var set in LinkNeighbours(members.Select(index => candidates[index].Bounds).ToArray(), horizontal))
        {
            if (set.Count() < MinimumLineMembers)
            {
                continue;
            }

            lines.Add(set
                .Select(index => members[index])
                .OrderBy(index => horizontal ? candidates[index].Bounds.X : candidates[index].Bounds.Y)
                .ToArray());
        }

        return lines;
    }

    /// <summary>
    /// Links every pair of bounds that line up along the axis and returns the linked sets of
    /// indexes into bounds.
    /// </summary>
    private static IEnumerable<IGrouping<int, int>> LinkNeighbours(IReadOnlyList<Int32Rect> bounds, bool horizontal)
    {
        var roots = Enumerable.Range(0, bounds.Count).ToArray();
        for (var i = 0; i < bounds.Count; i++)
        {
            for (var j = i + 1; j < bounds.Count; j++)
            {
                if (AreLineNeighbours(bounds[i], bounds[j], horizontal))
                {
                    roots[FindRoot(roots, i)] = FindRoot(roots, j);
                }
            }
        }

        return Enumerable.Range(0, bounds.Count).GroupBy(index => FindRoot(roots, index));
    }

    private static int FindRoot(int[] roots, int index)
    {
        while (roots[index] != index)
        {
            roots[index] = roots[roots[index]];
            index = roots[index];
        }

        return index;
    }

    /// <summary>
    /// For a row, "across" is vertical and "along" is horizontal; a column swaps them.
    /// </summary>
    private static bool AreLineNeighbours(Int32Rect first, Int32Rect second, bool horizontal)
    {
        var (firstAcrossStart, firstAcrossSize, firstAlongStart, firstAlongSize) = horizontal
            ? (first.Y, first.Height, first.X, first.Width)
            : (first.X, first.Width, first.Y, first.Height);
        var (secondAcrossStart, secondAcrossSize, secondAlongStart, secondAlongSize) = horizontal
            ? (second.Y, second.Height, second.X, second.Width)
            : (second.X, second.Width, second.Y, second.Height);

        var smallerAcross = Math.Min(firstAcrossSize, secondAcrossSize);
        var largerAcross = Math.Max(firstAcrossSize, secondAcrossSize);
        if (largerAcross > smallerAcross * MaximumCrossSizeRatio)
        {
            return false;
        }

        var acrossOverlap = Overlap(firstAcrossStart, firstAcrossSize, secondAcrossStart, secondAcrossSize);
        if (acrossOverlap < smallerAcross * MinimumAlignmentOverlap)
        {
            return false;
        }

        var alongOverlap = Overlap(firstAlongStart, firstAlongSize, secondAlongStart, secondAlongSize);
        if (alongOverlap > Math.Min(firstAlongSize, secondAlongSize) * MaximumAlongOverlap)
        {
            return false;
        }

        var gap = Math.Max(secondAlongStart - (firstAlongStart + firstAlongSize), firstAlongStart - (secondAlongStart + secondAlongSize));
        return gap <= largerAcross * MaximumGapToCrossSize;
    }

    private static int Overlap(int firstStart, int firstSize, int secondStart, int secondSize)
        => Math.Max(0, Math.Min(firstStart + firstSize, secondStart + secondSize) - Math.Max(firstStart, secondStart));

    private static GroupNode CreateLineGroup(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates,
        IReadOnlyList<int> line,
        bool isRow,
        ref int nextGroupId)
    {
        var kind = isRow ? "row-region" : "column-region";
        return new GroupNode(
            $"frame-vision-{kind}-{nextGroupId++:D3}",
            kind,
            isRow ? "Row region" : "Column region",
            isRow ? "row" : "column",
            Union(line.Select(index => candidates[index].Bounds)),
            line.Select(index => candidates[index].Confidence).Average(),
            candidates[line[0]].ParentFrameId,
            line.Min(index => candidates[index].Depth),
            candidates[line[0]].ScopeKind,
            line,
            []);
    }

    /// <summary>
    /// Rows stacked under each other with overlapping widths, or columns side by side with
    /// overlapping heights, form a panel; the lines become its children. Lines that join no panel
    /// are returned as they are.
    /// </summary>
    private static IEnumerable<GroupNode> ComposePanels(List<GroupNode> lines, bool linesAreRows, ref int nextGroupId)
    {
        if (lines.Count < MinimumPanelGroups)
        {
            return lines;
        }

        var result = new List<GroupNode>();
        // Rows stack vertically, so they are neighbours along the column axis.
        foreach (var set in LinkNeighbours(lines.Select(line => line.Bounds).ToArray(), horizontal: !linesAreRows))
        {
            var children = set.Select(index => lines[index]).ToArray();
            if (children.Length < MinimumPanelGroups)
            {
                result.AddRange(children);
                continue;
            }

            result.Add(new GroupNode(
                $"frame-vision-panel-region-{nextGroupId++:D3}",
                "panel-region",
                "Panel region",
                "panel",
                Union(children.Select(child => child.Bounds)),
                children.Average(child => child.Confidence),
                children[0].ParentFrameId,
                children.Min(child => child.Depth),
                children[0].ScopeKind,
                [],
                children));
        }

        return result;
    }

    /// <summary>
    /// Writes the group after the candidates, re-parents its members in place, and does the same
    /// for nested groups one level deeper.
    /// </summary>
    private static void AppendGroup(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates,
        List<FrameOutlinePrototypeVisualFrameCandidate> composed,
        GroupNode group,
        string? parentFrameId,
        int depthShift,
        int imageWidth,
        int imageHeight)
    {
        var bounds = Clip(group.Bounds, imageWidth, imageHeight);
        composed.Add(new FrameOutlinePrototypeVisualFrameCandidate(
            group.FrameId,
            bounds,
            group.Kind,
            group.Label,
            group.Confidence,
            "synthetic-layout-group",
            parentFrameId ?? group.ParentFrameId,
            group.Depth + depthShift,
            group.ScopeKind,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = group.ScopeKind,
                ["memberCount"] = (group.MemberIndexes.Count + group.ChildGroups.Count).ToString(CultureInfo.InvariantCulture)
            },
            GroupKind: group.GroupKind,
            ChildCount: group.MemberIndexes.Count + group.ChildGroups.Count));

        foreach (var index in group.MemberIndexes)
        {
            composed[index] = candidates[index] with
            {
                ParentFrameId = group.FrameId,
                Depth = candidates[index].Depth + depthShift + 1
            };
        }

        foreach (var child in group.ChildGroups)
        {
            AppendGroup(candidates, composed, child, group.FrameId, depthShift + 1, imageWidth, imageHeight);
        }
    }

    private static Int32Rect Union(IEnumerable<Int32Rect> rects)
    {
        var left = int.MaxValue;
        var top = int.MaxValue;
        var right = int.MinValue;
        var bottom = int.MinValue;
        foreach (var rect in rects)
        {
            left = Math.Min(left, rect.X);
            top = Math.Min(top, rect.Y);
            right = Math.Max(right, rect.X + rect.Width);
            bottom = Math.Max(bottom, rect.Y + rect.Height);
        }

        return new Int32Rect(left, top, right - left, bottom - top);
    }

    private static Int32Rect Clip(Int32Rect rect, int imageWidth, int imageHeight)
    {
        var left = Math.Clamp(rect.X, 0, imageWidth);
        var top = Math.Clamp(rect.Y, 0, imageHeight);
        var right = Math.Clamp(rect.X + rect.Width, left, imageWidth);
        var bottom = Math.Clamp(rect.Y + rect.Height, top, imageHeight);
        return new Int32Rect(left, top, right - left, bottom - top);
    }

    private sealed record GroupNode(
        string FrameId,
        string Kind,
        string Label,
        string GroupKind,
        Int32Rect Bounds,
        double Confidence,
        string ParentFrameId,
        int Depth,
        string ScopeKind,
        IReadOnlyList<int> MemberIndexes,
        IReadOnlyList<GroupNode> ChildGroups);
}
