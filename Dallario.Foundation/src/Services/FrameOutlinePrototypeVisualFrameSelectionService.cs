/*
 * Picks a capped, deduplicated set of frame candidates for one image. Select has EvaluateCandidate
 * drop the candidates the profile filters out and score the rest by confidence, kind, shape,
 * position and distance from a per-kind target area. It then walks them best first, skipping or
 * swapping any that overlap or nest inside frames already chosen, and enforces per-kind and
 * overall limits. PromoteAndDeduplicate can then lift chosen frames to a fitting ancestor reached
 * through ParentFrameId and deduplicate once more. The profile key strings switch on extra
 * scoring, filtering and nesting rules, and any other key gets only the generic rules.
 */
using System.Windows;

namespace Dallario.Services;

internal sealed class FrameOutlinePrototypeVisualFrameSelectionService
{
    /// <summary>
    /// Returns the kept candidates in their final order. Without promotion that is score order,
    /// where a replacement takes the slot of the frame it displaced. With promotion, promoted
    /// frames come first. The caller's list is not modified.
    /// </summary>
    public IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> Select(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates,
        int imageWidth,
        int imageHeight,
        FrameOutlinePrototypeVisualFrameSelectionProfile? profile = null)
    {
        // Empty input returns the same list instance, so no profile lookup or scoring happens.
        if (candidates.Count == 0)
        {
            return candidates;
        }

        // A null profile falls back to the Generic profile, so every later profile access can
        // assume a value.
        profile ??= FrameOutlinePrototypeVisualFrameSelectionProfile.Generic;
        // Layout grouping mode is decided over every input candidate before any filtering. A row,
        // column or panel region that EvaluateCandidate later rejects still changes the text-block
        // and column scoring for all the others.
        var layoutGroupingMode = candidates.Any(candidate => IsGroupedLayoutKind(candidate.Kind));
        // Rejected candidates come back as null and are dropped. Ties in score go to the larger
        // box, so the greedy pass below meets stronger and then larger frames first.
        var scored = candidates
            .Select(candidate => EvaluateCandidate(candidate, imageWidth, imageHeight, layoutGroupingMode, profile))
            .Where(candidate => candidate is not null)
            .Select(candidate => candidate!)
            .OrderByDescending(static candidate => candidate.SelectionScore)
            .ThenByDescending(static candidate => Area(candidate.Candidate.Bounds))
            .ToArray();

        var selected = new List<ScoredCandidate>();
        // Per-kind counts use case-insensitive keys, matching the case-insensitive kind
        // comparisons used elsewhere in selection.
        var selectedCountsByKind = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in scored)
        {
            var duplicate = false;
            for (var selectedIndex = 0; selectedIndex < selected.Count; selectedIndex++)
            {
                var existing = selected[selectedIndex];
                // Near-identical boxes (IoU at least 0.8) count as duplicates whatever their
                // kinds. The incoming frame loses because it scored lower or tied with a smaller
                // area.
                if (ComputeIoU(existing.Candidate.Bounds, candidate.Candidate.Bounds) >= 0.8f)
                {
                    duplicate = true;
                    break;
                }

                // Containment means at least 92% of the smaller box lies inside the larger one,
                // and the larger box has 1.2 to 6 times its area. Nesting outside that band is not
                // treated as duplication here.
                if (IsContainmentDuplicate(existing.Candidate.Bounds, candidate.Candidate.Bounds, out var smaller, out var larger))
                {
                    if (!string.Equals(existing.Candidate.Kind, candidate.Candidate.Kind, StringComparison.OrdinalIgnoreCase))
                    {
                        // For different kinds, the resolver may keep the larger structural frame
                        // in either slot. When it returns None, no duplicate is recorded and the
                        // scan moves to the next selected frame, so both frames can survive.
                        var resolution = ResolveContainedCrossKindPreference(
                            existing,
                            candidate,
                            smaller,
                            larger,
                            imageHeight,
                            profile);
                        // The incoming candidate takes the existing frame's slot in place, which
                        // keeps that slot's position in the selected order.
                        if (resolution == ContainmentResolution.ReplaceExistingWithIncoming)
                        {
                            selected[selectedIndex] = candidate;
                            duplicate = true;
                            break;
                        }

                        if (resolution == ContainmentResolution.KeepExisting)
                        {
                            duplicate = true;
                            break;
                        }

                        if (IsLayoutRegionKind(existing.Candidate.Kind) && IsLayoutRegionKind(candidate.Candidate.Kind))
                        {
                            // Keep both nested layout containers so repeated header/body/footer
                            // sections can still survive deduplication when one contains the other.
                            continue;
                        }
                    }
                    else if (!ShouldPreserveContainedTextBlockPair(existing, candidate, smaller, larger, profile) &&
                        !ShouldPreserveContainedElementPair(existing, candidate, smaller, larger, profile, imageWidth, imageHeight))
                    {
                        // Reached only for same-kind nested pairs that neither preservation rule
                        // keeps apart. The sparse-objects rule keeps whichever of the two is
                        // larger, writing incoming into the slot only when incoming is that larger
                        // box.
                        if (TryResolveSparseObjectContainment(existing, candidate, smaller, larger, profile, imageWidth, imageHeight, out var keepIncoming))
                        {
                            if (keepIncoming)
                            {
                                selected[selectedIndex] = candidate;
                            }

                            duplicate = true;
                            break;
                        }

                        // Only a wider or taller text-block that contains a selected text-block
                        // can replace it. In every other same-kind case the existing frame stays
                        // and the incoming one is dropped.
                        if (ShouldReplaceContainedTextBlock(existing, candidate, smaller, larger, layoutGroupingMode))
                        {
                            selected[selectedIndex] = candidate;
                        }

                        duplicate = true;
                        break;
                    }
                }
            }

            if (!duplicate)
            {
                // Kinds missing from MaxPerKind have no cap. A capped candidate is skipped without
                // ending the loop, so lower-scored candidates of other kinds can still fill the
                // remaining frames.
                if (profile.MaxPerKind.TryGetValue(candidate.Candidate.Kind, out var maxPerKind) &&
                    selectedCountsByKind.TryGetValue(candidate.Candidate.Kind, out var selectedCount) &&
                    selectedCount >= maxPerKind)
                {
                    continue;
                }

                selected.Add(candidate);
                selectedCountsByKind[candidate.Candidate.Kind] = selectedCountsByKind.TryGetValue(candidate.Candidate.Kind, out var currentCount) ? currentCount + 1 : 1;
                // Selection stops as soon as MaxFrames frames are kept, and the remaining
                // lower-scored candidates are never examined.
                if (selected.Count >= profile.MaxFrames)
                {
                    break;
                }
            }
        }

        // Promotion receives the full input list, not only the scored list, so it can climb
        // through ancestors that scoring filtered out.
        return PromoteAndDeduplicate(candidates, selected, imageWidth, imageHeight, profile)
            .Select(static candidate => candidate.Candidate)
            .ToArray();
    }

    /// <summary>
    /// Applies the profile's hard filters in order, returning null on the first failure. It then
    /// adds up a heuristic score whose terms are roughly comparable to the 1.8-weighted confidence.
    /// </summary>
    private static ScoredCandidate? EvaluateCandidate(
        FrameOutlinePrototypeVisualFrameCandidate candidate,
        int imageWidth,
        int imageHeight,
        bool layoutGroupingMode,
        FrameOutlinePrototypeVisualFrameSelectionProfile profile)
    {
        // A candidate with children passes a leaf-only profile only through the sparse-objects and
        // dense-people exceptions.
        if (profile.RequireLeaf && candidate.ChildCount != 0 && !ShouldAllowNonLeafCandidate(profile, candidate))
        {
            return null;
        }

        if (!profile.AllowGrouped && candidate.GroupKind is not null)
        {
            return null;
        }

        if (profile.DisallowedKinds.Contains(candidate.Kind))
        {
            return null;
        }

        // An empty AllowedKinds set allows every kind that DisallowedKinds does not exclude.
        if (profile.AllowedKinds.Count > 0 && !profile.AllowedKinds.Contains(candidate.Kind))
        {
            return null;
        }

        if (candidate.Confidence < profile.MinConfidence)
        {
            return null;
        }

        // Area is measured as a fraction of the image. The Math.Max guard keeps a zero-sized image
        // from dividing by zero, which would otherwise turn every ratio into infinity.
        var areaRatio = Area(candidate.Bounds) / Math.Max(1f, imageWidth * imageHeight);
        if (areaRatio < profile.MinAreaRatio || areaRatio > profile.MaxAreaRatio)
        {
            return null;
        }

        if (string.Equals(profile.ProfileKey, "sparse-objects", StringComparison.OrdinalIgnoreCase) &&
            ShouldRejectSparseObjectCandidate(candidate, areaRatio))
        {
            return null;
        }

        // Edge touches count image borders (0 to 4) that the box comes within 2 pixels of, so
        // full-width or full-height boxes are limited by the profile.
        var edgeTouches = CountEdgeTouches(candidate.Bounds, imageWidth, imageHeight);
        if (edgeTouches > profile.MaxImageEdgeTouches)
        {
            return null;
        }

        // Text blocks get a stricter cap of at most two touched edges, even if the profile allows
        // more.
        if (candidate.Kind == "text-block" && edgeTouches > Math.Min(profile.MaxImageEdgeTouches, 2))
        {
            return null;
        }

        var centerX = candidate.Bounds.X + candidate.Bounds.Width / 2f;
        var centerY = candidate.Bounds.Y + candidate.Bounds.Height / 2f;
        var centerDistance = ComputeNormalizedCenterDistance(centerX, centerY, imageWidth, imageHeight);
        var aspectRatio = candidate.Bounds.Width / Math.Max(1f, candidate.Bounds.Height);
        var heightRatio = candidate.Bounds.Height / Math.Max(1f, imageHeight);
        var isGroupedLayoutKind = IsGroupedLayoutKind(candidate.Kind);
        // In layout grouping mode, a large grouped region (at least 18% of the image) touching one
        // or two edges gets an extra 0.18, so it outranks the text strips it contains.
        var textStripShouldPreferTableContainer =
            layoutGroupingMode &&
            isGroupedLayoutKind &&
            areaRatio >= 0.18f &&
            edgeTouches >= 1 &&
            edgeTouches <= 2;

        // Worked example with a profile key that matches none of the named ones: a button at
        // confidence 0.9 with aspect 3, area ratio 0.012, depth 1, no children, no group, centred
        // in a non-grouped image. It scores 1.62 + 0.12 + 0.08 + 0.08 + 0.18 + 0.25 with no area
        // penalty, for 2.33 in total.
        var score = candidate.Confidence * 1.8;
        score += profile.PreferredKinds.Contains(candidate.Kind) ? 0.35 : 0d;
        var compactTargetArea = ResolveCompactTargetArea(profile, candidate, layoutGroupingMode);
        // Only the first matching kind-and-shape rule applies. Long thin text blocks (aspect 4 or
        // more) get 0.18, and wide buttons, input fields and elements (aspect 2 or more) get 0.12,
        // 0.1 and 0.08.
        score += candidate.Kind.Equals("text-block", StringComparison.OrdinalIgnoreCase) && aspectRatio >= 4f
            ? 0.18
            : candidate.Kind.Equals("button", StringComparison.OrdinalIgnoreCase) && aspectRatio >= 2f
                ? 0.12
                : candidate.Kind.Equals("input-field", StringComparison.OrdinalIgnoreCase) && aspectRatio >= 2f
                    ? 0.1
                    : candidate.Kind.Equals("element", StringComparison.OrdinalIgnoreCase) && aspectRatio >= 2f
                    ? 0.08
                    : 0d;
        score += isGroupedLayoutKind ? 0.28 : 0d;
        score += textStripShouldPreferTableContainer ? 0.18 : 0d;
        // Small interior column regions (under 14% of the area, touching no edge) lose 0.18 in
        // layout grouping mode, so they rank below table-like columns.
        score -= layoutGroupingMode &&
                 candidate.Kind.Equals("column-region", StringComparison.OrdinalIgnoreCase) &&
                 areaRatio < 0.14f &&
                 edgeTouches == 0
            ? 0.18
            : 0d;
        // Grouped layout kinds collect 0.40 in total from this line and the one at 202. Ungrouped
        // candidates get 0.08, and a candidate that belongs to a group but is not itself a region
        // loses 0.25.
        score += isGroupedLayoutKind ? 0.12 : candidate.GroupKind is null ? 0.08 : -0.25;
        // In layout grouping mode, thin text strips are pushed down so the regions containing them
        // can win.
        score -= layoutGroupingMode && candidate.Kind.Equals("text-block", StringComparison.OrdinalIgnoreCase)
            ? ResolveLayoutTextStripPenalty(heightRatio)
            : 0d;
        // A roughly square text block near the top-left corner gets 0.34. It must start in the top
        // 12% of the height and the left 20% of the width, cover 2.5% to 8% of the area, be at
        // least 10% of the image height and have an aspect ratio of 0.7 to 1.8.
        score += candidate.Kind.Equals("text-block", StringComparison.OrdinalIgnoreCase) &&
                 candidate.Bounds.Y <= imageHeight * 0.12f &&
                 candidate.Bounds.X <= imageWidth * 0.20f &&
                 areaRatio is >= 0.025f and <= 0.080f &&
                 heightRatio >= 0.100f &&
                 aspectRatio is >= 0.70f and <= 1.80f
            ? 0.34
            : 0d;
        score += ResolveProfileSpecificScoreBonus(profile, candidate, areaRatio, aspectRatio, heightRatio, edgeTouches);
        // Depth adds 0.08 per level, capped at 0.24 from depth 3 onward.
        score += Math.Min(0.24, candidate.Depth * 0.08);
        score += candidate.ChildCount == 0 ? 0.18 : 0d;
        // The centre bonus falls linearly from 0.25 at the image centre to 0 at a corner, because
        // the distance is normalised by half the diagonal.
        score += Math.Max(0d, 0.25 - centerDistance * 0.25);
        // The penalty grows with the distance from the kind's target area ratio. For example, an
        // element at 0.118 against a target of 0.018 loses 0.1 × 0.75 = 0.075.
        score -= Math.Abs(compactTargetArea - areaRatio) * 0.75;

        return new ScoredCandidate(candidate, score, IsPromoted: false);
    }

    /// <summary>
    /// When promotion is off, this only enforces MaxFrames. Otherwise it swaps eligible frames for
    /// an ancestor, re-sorts and runs a second deduplication pass, which can remove frames the
    /// first pass kept.
    /// </summary>
    private static IReadOnlyList<ScoredCandidate> PromoteAndDeduplicate(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> allCandidates,
        IReadOnlyList<ScoredCandidate> selected,
        int imageWidth,
        int imageHeight,
        FrameOutlinePrototypeVisualFrameSelectionProfile profile)
    {
        if (!profile.PromoteContainerAncestors)
        {
            return selected.Take(profile.MaxFrames).ToArray();
        }

        // ToDictionary throws on a repeated key, so FrameId values must be unique when compared
        // case-insensitively. Lookups ignore case as well.
        var candidateMap = allCandidates.ToDictionary(candidate => candidate.FrameId, StringComparer.OrdinalIgnoreCase);

        // Promoted frames sort ahead of all others regardless of score, then by score, then by
        // larger area.
        var promoted = selected
            .Select(candidate => PromoteCandidate(candidate, candidateMap, imageWidth, imageHeight, profile))
            .OrderByDescending(static candidate => candidate.IsPromoted)
            .ThenByDescending(static candidate => candidate.SelectionScore)
            .ThenByDescending(static candidate => Area(candidate.Candidate.Bounds))
            .ToArray();

        var deduplicated = new List<ScoredCandidate>();
        foreach (var candidate in promoted)
        {
            // A frame is dropped if it nearly matches a kept frame, or if a kept frame
            // substantially contains it, unless the kind pair is one that may nest. Only
            // kept-contains-incoming is checked, not the reverse.
            if (deduplicated.Any(existing =>
                    ComputeIoU(existing.Candidate.Bounds, candidate.Candidate.Bounds) >= 0.8f ||
                    (ContainsSubstantially(existing.Candidate.Bounds, candidate.Candidate.Bounds) &&
                     !ShouldPreserveContainedPair(existing.Candidate.Kind, candidate.Candidate.Kind))))
            {
                continue;
            }

            deduplicated.Add(candidate);
            if (deduplicated.Count >= profile.MaxFrames)
            {
                break;
            }
        }

        return deduplicated;
    }

    /// <summary>
    /// Replaces a frame of a promotion-source kind with the nearest ancestor that passes
    /// IsPromotionCandidate. Other frames, and frames with no passing ancestor, are returned
    /// unchanged.
    /// </summary>
    private static ScoredCandidate PromoteCandidate(
        ScoredCandidate candidate,
        IReadOnlyDictionary<string, FrameOutlinePrototypeVisualFrameCandidate> candidateMap,
        int imageWidth,
        int imageHeight,
        FrameOutlinePrototypeVisualFrameSelectionProfile profile)
    {
        if (!profile.PromotionSourceKinds.Contains(candidate.Candidate.Kind))
        {
            return candidate;
        }

        var currentCandidate = candidate.Candidate;
        // The walk climbs ParentFrameId links until an id is blank or missing from the map.
        // Ancestors that fail the test are stepped over, not treated as a stop, and the walk
        // expects the parent chain to contain no cycle.
        while (!string.IsNullOrWhiteSpace(currentCandidate.ParentFrameId) &&
               candidateMap.TryGetValue(currentCandidate.ParentFrameId, out var parent))
        {
            currentCandidate = parent;
            // Each ancestor is always judged against the original frame's bounds, not against the
            // ancestor visited before it.
            if (!IsPromotionCandidate(candidate.Candidate.Bounds, currentCandidate, imageWidth, imageHeight, profile))
            {
                continue;
            }

            // The record copy keeps the higher of the two confidences. The promoted frame inherits
            // the original score plus 0.04, so it is not ranked by the ancestor's own score.
            return new ScoredCandidate(
                currentCandidate with
                {
                    Confidence = Math.Max(candidate.Candidate.Confidence, currentCandidate.Confidence)
                },
                candidate.SelectionScore + 0.04,
                IsPromoted: true);
        }

        return candidate;
    }

    /// <summary>
    /// An ancestor qualifies only if it is ungrouped and of an allowed ancestor kind. It must also
    /// fall inside the profile's area, width and height growth limits, stay near the original's
    /// centre and touch no more image edges than the profile allows.
    /// </summary>
    private static bool IsPromotionCandidate(
        Int32Rect originalBounds,
        FrameOutlinePrototypeVisualFrameCandidate ancestor,
        int imageWidth,
        int imageHeight,
        FrameOutlinePrototypeVisualFrameSelectionProfile profile)
    {
        if (ancestor.GroupKind is not null)
        {
            return false;
        }

        if (!profile.PromotionAncestorKinds.Contains(ancestor.Kind))
        {
            return false;
        }

        // Area growth is the ancestor's area over the original's, with the original's area clamped
        // to at least 1. For example, 200x100 over 100x50 gives 4.
        var originalArea = Math.Max(1f, Area(originalBounds));
        var areaMultiplier = Area(ancestor.Bounds) / originalArea;
        if (areaMultiplier < profile.PromotionMinAreaMultiplier || areaMultiplier > profile.PromotionMaxAreaMultiplier)
        {
            return false;
        }

        var widthMultiplier = ancestor.Bounds.Width / Math.Max(1f, originalBounds.Width);
        var heightMultiplier = ancestor.Bounds.Height / Math.Max(1f, originalBounds.Height);
        if (widthMultiplier > profile.PromotionMaxWidthMultiplier || heightMultiplier > profile.PromotionMaxHeightMultiplier)
        {
            return false;
        }

        // The centre offset is measured in units of the ancestor's half-size on each axis, and the
        // worse axis counts.
        if (ComputeCenterOffsetRatio(originalBounds, ancestor.Bounds) > profile.PromotionMaxCenterOffsetRatio)
        {
            return false;
        }

        var edgeTouches = CountEdgeTouches(ancestor.Bounds, imageWidth, imageHeight);
        return edgeTouches <= profile.MaxImageEdgeTouches;
    }

    /// <summary>
    /// Decides whether a contained frame may sit beside its container in the promotion pass. A
    /// matching kind never may. Two layout-region kinds may, and so may a container kind holding a
    /// compact inner kind.
    /// </summary>
    private static bool ShouldPreserveContainedPair(string outerKind, string innerKind)
    {
        if (string.Equals(outerKind, innerKind, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // IsLayoutRegionKind also covers button, input-field, person and text-block, so this
        // branch already admits most container and inner pairings.
        if (IsLayoutRegionKind(outerKind) && IsLayoutRegionKind(innerKind))
        {
            return true;
        }

        return IsContainerKind(outerKind) && IsCompactInnerKind(innerKind);
    }

    private static bool IsGroupedLayoutKind(string kind)
    {
        return kind.Equals("row-region", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("column-region", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("panel-region", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsContainerKind(string kind)
    {
        return kind.Equals("header", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("dialog-body", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("sidebar", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("toolbar", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("card", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("panel", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("image-block", StringComparison.OrdinalIgnoreCase) ||
               IsGroupedLayoutKind(kind);
    }

    private static bool IsCompactInnerKind(string kind)
    {
        return kind.Equals("element", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("button", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("input-field", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("person", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLayoutRegionKind(string kind)
    {
        return kind.Equals("text-block", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("header", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("dialog-body", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("sidebar", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("toolbar", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("card", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("panel", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("image-block", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("button", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("input-field", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("person", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("row-region", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("column-region", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("panel-region", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stepped penalty for thin text strips, by height as a fraction of the image. For example, a
    /// strip 5% tall loses 0.75, one 8% tall loses 0.35, and one 9% or taller loses nothing.
    /// </summary>
    private static double ResolveLayoutTextStripPenalty(float heightRatio)
    {
        return heightRatio switch
        {
            < 0.045f => 1.0,
            < 0.065f => 0.75,
            < 0.090f => 0.35,
            _ => 0.0
        };
    }

    /// <summary>
    /// Lets a larger incoming text-block take the slot of a contained, higher-scored text-block
    /// when it looks like the same text grown wider or taller. Each route limits how far the
    /// incoming score may trail.
    /// </summary>
    private static bool ShouldReplaceContainedTextBlock(
        ScoredCandidate existing,
        ScoredCandidate incoming,
        Int32Rect smaller,
        Int32Rect larger,
        bool layoutGroupingMode)
    {
        // Only text-block pairs where incoming is the larger box qualify. A selected larger block
        // is never swapped for a smaller one.
        if (!string.Equals(existing.Candidate.Kind, incoming.Candidate.Kind, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(existing.Candidate.Kind, "text-block", StringComparison.OrdinalIgnoreCase) ||
            !AreEqualBounds(larger, incoming.Candidate.Bounds))
        {
            return false;
        }

        var largerAspect = larger.Width / Math.Max(1f, larger.Height);
        var smallerAspect = smaller.Width / Math.Max(1f, smaller.Height);
        var widthScale = larger.Width / Math.Max(1f, smaller.Width);
        var heightScale = larger.Height / Math.Max(1f, smaller.Height);
        var scoreDelta = incoming.SelectionScore - existing.SelectionScore;

        // Example: an existing block of 100x20 (aspect 5) and an incoming block of 150x20 (aspect
        // 7.5) give a width scale of 1.5, a height scale of 1 and an aspect gain of 2.5. The swap
        // happens if incoming trails by 0.10 or less.
        var isClearlyExpandedStrip =
            widthScale >= 1.35f &&
            heightScale >= 0.9f &&
            largerAspect >= smallerAspect + 0.4f &&
            scoreDelta >= -0.10f;
        if (isClearlyExpandedStrip)
        {
            return true;
        }

        // In layout grouping mode, a strip at least 1.8 times as wide and with an aspect of 2 or
        // more may win while trailing by up to 0.65.
        if (layoutGroupingMode &&
            widthScale >= 1.8f &&
            heightScale >= 0.9f &&
            largerAspect >= 2.0f &&
            scoreDelta >= -0.65f)
        {
            return true;
        }

        // Vertical growth route: nearly the same width (1 to 1.2 times) but at least 2.2 times as
        // tall. Incoming may trail by up to 0.85.
        return widthScale >= 1f &&
               widthScale <= 1.2f &&
               heightScale >= 2.2f &&
               largerAspect >= 1.1f &&
               scoreDelta >= -0.85f;
    }

    /// <summary>
    /// For structured-text-panels, keeps two nested text blocks as separate frames when the larger
    /// one comes from a foreground box and clearly surrounds the smaller.
    /// </summary>
    private static bool ShouldPreserveContainedTextBlockPair(
        ScoredCandidate existing,
        ScoredCandidate incoming,
        Int32Rect smaller,
        Int32Rect larger,
        FrameOutlinePrototypeVisualFrameSelectionProfile profile)
    {
        if (!string.Equals(profile.ProfileKey, "structured-text-panels", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(existing.Candidate.Kind, incoming.Candidate.Kind, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(existing.Candidate.Kind, "text-block", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Primary is whichever of the two records holds the larger box, and only its Source is
        // checked.
        var primary = AreEqualBounds(existing.Candidate.Bounds, larger) ? existing : incoming;
        var areaRatio = Area(larger) / Math.Max(1f, Area(smaller));
        var widthRatio = smaller.Width / Math.Max(1f, larger.Width);
        var heightRatio = smaller.Height / Math.Max(1f, larger.Height);
        // Selection calls this only after a containment match, which already limits area growth to
        // 6. So in effect the larger block must have 3.4 to 6 times the smaller's area and leave
        // at least 14% margin on each axis.
        return primary.Candidate.Source.Contains("foreground-box", StringComparison.OrdinalIgnoreCase) &&
               areaRatio >= 3.4f &&
               widthRatio <= 0.86f &&
               heightRatio <= 0.86f;
    }

    /// <summary>
    /// For grouped-layout-page, keeps two nested synthetic foreground elements apart when the inner
    /// one is a mid-sized, moderately wide cluster with at least three children.
    /// </summary>
    private static bool ShouldPreserveContainedElementPair(
        ScoredCandidate existing,
        ScoredCandidate incoming,
        Int32Rect smaller,
        Int32Rect larger,
        FrameOutlinePrototypeVisualFrameSelectionProfile profile,
        int imageWidth,
        int imageHeight)
    {
        if (!string.Equals(profile.ProfileKey, "grouped-layout-page", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(existing.Candidate.Kind, incoming.Candidate.Kind, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(existing.Candidate.Kind, "element", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Containment requires strictly different areas, so these two picks always name different
        // records.
        var smallerCandidate = AreEqualBounds(existing.Candidate.Bounds, smaller) ? existing : incoming;
        var largerCandidate = AreEqualBounds(existing.Candidate.Bounds, larger) ? existing : incoming;
        if (!smallerCandidate.Candidate.Source.Contains("synthetic-foreground-object", StringComparison.OrdinalIgnoreCase) ||
            !largerCandidate.Candidate.Source.Contains("synthetic-foreground-object", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var areaRatio = Area(larger) / Math.Max(1f, Area(smaller));
        var widthRatio = smaller.Width / Math.Max(1f, larger.Width);
        var heightRatio = smaller.Height / Math.Max(1f, larger.Height);
        var smallerAreaRatio = Area(smaller) / Math.Max(1f, imageWidth * imageHeight);
        var smallerAspect = smaller.Width / Math.Max(1f, smaller.Height);
        var edgeTouches = CountEdgeTouches(smaller, imageWidth, imageHeight);

        // The inner box must take up 38% to 70% of the outer width and 70% to 98% of its height,
        // and cover 2% to 6% of the image. It must also have an aspect ratio of 1.1 to 2.2 and
        // touch at most one edge.
        return areaRatio is >= 1.6f and <= 3.4f &&
               widthRatio is >= 0.38f and <= 0.70f &&
               heightRatio is >= 0.70f and <= 0.98f &&
               smallerAreaRatio is >= 0.02f and <= 0.06f &&
               smallerAspect is >= 1.1f and <= 2.2f &&
               edgeTouches <= 1 &&
               smallerCandidate.Candidate.ChildCount >= 3;
    }

    /// <summary>
    /// For sparse-objects, collapses a nested pair of synthetic element or image-block frames into
    /// the larger one when the larger looks like a grouped object. When it returns true,
    /// keepIncoming tells the caller whether incoming is that larger box.
    /// </summary>
    private static bool TryResolveSparseObjectContainment(
        ScoredCandidate existing,
        ScoredCandidate incoming,
        Int32Rect smaller,
        Int32Rect larger,
        FrameOutlinePrototypeVisualFrameSelectionProfile profile,
        int imageWidth,
        int imageHeight,
        out bool keepIncoming)
    {
        // keepIncoming is assigned before any early return, because out parameters must be set on
        // every path.
        keepIncoming = false;
        if (!string.Equals(profile.ProfileKey, "sparse-objects", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(existing.Candidate.Kind, incoming.Candidate.Kind, StringComparison.OrdinalIgnoreCase) ||
            (!string.Equals(existing.Candidate.Kind, "element", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(existing.Candidate.Kind, "image-block", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var smallerCandidate = AreEqualBounds(existing.Candidate.Bounds, smaller) ? existing : incoming;
        var largerCandidate = AreEqualBounds(existing.Candidate.Bounds, larger) ? existing : incoming;
        if (!smallerCandidate.Candidate.Source.Contains("synthetic-foreground-object", StringComparison.OrdinalIgnoreCase) ||
            !largerCandidate.Candidate.Source.Contains("synthetic-foreground-object", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var areaRatio = Area(larger) / Math.Max(1f, Area(smaller));
        var largerAreaRatio = Area(larger) / Math.Max(1f, imageWidth * imageHeight);
        var smallerAreaRatio = Area(smaller) / Math.Max(1f, imageWidth * imageHeight);
        var largerAspect = larger.Width / Math.Max(1f, larger.Height);
        var widthRatio = smaller.Width / Math.Max(1f, larger.Width);
        var heightRatio = smaller.Height / Math.Max(1f, larger.Height);
        var edgeTouches = CountEdgeTouches(larger, imageWidth, imageHeight);

        // The larger box must have 1.75 to 6 times the smaller's area and cover 1.5% to 8% of the
        // image, while the smaller covers at most 2.5%. The larger must also be clearly wide
        // (aspect 1.75 or more) or tall (0.65 or less), touch at most one edge and have children.
        var looksLikeDenseObjectExpansion =
            areaRatio is >= 1.75f and <= 6.0f &&
            largerAreaRatio is >= 0.015f and <= 0.080f &&
            smallerAreaRatio <= 0.025f &&
            (largerAspect >= 1.75f || largerAspect <= 0.65f) &&
            widthRatio <= 0.70f &&
            heightRatio <= 0.75f &&
            edgeTouches <= 1 &&
            largerCandidate.Candidate.ChildCount != 0;
        if (!looksLikeDenseObjectExpansion)
        {
            return false;
        }

        keepIncoming = AreEqualBounds(larger, incoming.Candidate.Bounds);
        return true;
    }

    /// <summary>
    /// Settles nesting between different kinds by favouring the larger compact structural frame
    /// over a contained text block. None means neither rule applied and both frames may stay.
    /// </summary>
    private static ContainmentResolution ResolveContainedCrossKindPreference(
        ScoredCandidate existing,
        ScoredCandidate incoming,
        Int32Rect smaller,
        Int32Rect larger,
        int imageHeight,
        FrameOutlinePrototypeVisualFrameSelectionProfile profile)
    {
        var smallerCandidate = AreEqualBounds(existing.Candidate.Bounds, smaller) ? existing : incoming;
        var largerCandidate = AreEqualBounds(existing.Candidate.Bounds, larger) ? existing : incoming;
        var areaRatio = Area(larger) / Math.Max(1f, Area(smaller));
        var scoreDelta = incoming.SelectionScore - existing.SelectionScore;

        // The structured-text-panels route applies to text blocks from foreground boxes or
        // text-block groups inside a card, panel, header, image block or element. It allows up to
        // 3.4 times the area and a score gap of up to 1.20.
        if (string.Equals(profile.ProfileKey, "structured-text-panels", StringComparison.OrdinalIgnoreCase) &&
            smallerCandidate.Candidate.Kind.Equals("text-block", StringComparison.OrdinalIgnoreCase) &&
            IsStructuredTextBlockSeed(smallerCandidate.Candidate) &&
            IsCompactStructuralKind(largerCandidate.Candidate.Kind))
        {
            // Despite the names, both values are the smaller box's share of the larger one's width
            // and height.
            var largerWidthRatio = smaller.Width / Math.Max(1f, larger.Width);
            var largerHeightRatio = smaller.Height / Math.Max(1f, larger.Height);

            if (areaRatio is >= 1.1f and <= 3.4f &&
                largerWidthRatio >= 0.52f &&
                largerHeightRatio >= 0.40f &&
                scoreDelta >= -1.20f)
            {
                return AreEqualBounds(larger, incoming.Candidate.Bounds)
                    ? ContainmentResolution.ReplaceExistingWithIncoming
                    : ContainmentResolution.KeepExisting;
            }
        }

        // Example: a dense 120x100 text block (aspect 1.2) inside a 150x120 card gives an area
        // ratio of 1.5. The card is kept unless the incoming frame trails by more than 1.80.
        if (IsDenseTextBlock(smallerCandidate.Candidate, imageHeight) &&
            IsCompactStructuralKind(largerCandidate.Candidate.Kind) &&
            areaRatio is >= 1.15f and <= 2.4f &&
            scoreDelta >= -1.80f)
        {
            return AreEqualBounds(larger, incoming.Candidate.Bounds)
                ? ContainmentResolution.ReplaceExistingWithIncoming
                : ContainmentResolution.KeepExisting;
        }

        return ContainmentResolution.None;
    }

    /// <summary>
    /// Treats a text block as dense when it is not clearly a line. That means an aspect under 1.6,
    /// or under 1.95 if the block is at least 5% of the image height.
    /// </summary>
    private static bool IsDenseTextBlock(FrameOutlinePrototypeVisualFrameCandidate candidate, int imageHeight)
    {
        if (!candidate.Kind.Equals("text-block", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var aspectRatio = candidate.Bounds.Width / Math.Max(1f, candidate.Bounds.Height);
        var heightRatio = candidate.Bounds.Height / Math.Max(1f, imageHeight);
        return aspectRatio < 1.60f || (aspectRatio < 1.95f && heightRatio >= 0.05f);
    }

    private static bool IsCompactStructuralKind(string kind)
    {
        return kind.Equals("card", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("panel", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("header", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("image-block", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("element", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsStructuredTextBlockSeed(FrameOutlinePrototypeVisualFrameCandidate candidate)
    {
        return candidate.Source.Contains("foreground-box", StringComparison.OrdinalIgnoreCase) ||
               candidate.Source.Contains("text-block-group", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exceptions to the leaf-only filter: synthetic foreground elements, image blocks and persons
    /// under sparse-objects, and any person under dense-people.
    /// </summary>
    private static bool ShouldAllowNonLeafCandidate(
        FrameOutlinePrototypeVisualFrameSelectionProfile profile,
        FrameOutlinePrototypeVisualFrameCandidate candidate)
    {
        if (string.Equals(profile.ProfileKey, "sparse-objects", StringComparison.OrdinalIgnoreCase) &&
            candidate.Source.Contains("synthetic-foreground-object", StringComparison.OrdinalIgnoreCase) &&
            (candidate.Kind.Equals("element", StringComparison.OrdinalIgnoreCase) ||
             candidate.Kind.Equals("image-block", StringComparison.OrdinalIgnoreCase) ||
             candidate.Kind.Equals("person", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return string.Equals(profile.ProfileKey, "dense-people", StringComparison.OrdinalIgnoreCase) &&
               candidate.Kind.Equals("person", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sparse-objects filter by source. Synthetic foreground objects are never rejected. Icon-model
    /// boxes under 0.8% of the image are dropped, as are world-model elements under 0.6%.
    /// </summary>
    private static bool ShouldRejectSparseObjectCandidate(
        FrameOutlinePrototypeVisualFrameCandidate candidate,
        float areaRatio)
    {
        if (candidate.Source.Contains("synthetic-foreground-object", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // External YOLO proposals are useful, but the sparse-objects prototype should not keep
        // their smallest icon-like boxes as if they were full object frames.
        if (candidate.Source.Contains("yolo-icon:model", StringComparison.OrdinalIgnoreCase))
        {
            return areaRatio < 0.0080f;
        }

        return candidate.Kind.Equals("element", StringComparison.OrdinalIgnoreCase) &&
               candidate.Source.Contains("yolo-world:model", StringComparison.OrdinalIgnoreCase) &&
               areaRatio < 0.0060f;
    }

    /// <summary>
    /// Gives the area ratio each kind is scored toward, with one table per named profile and a
    /// generic table otherwise. The switch matches strings case-sensitively, so a kind that differs
    /// only in case falls to the default value.
    /// </summary>
    private static double ResolveCompactTargetArea(
        FrameOutlinePrototypeVisualFrameSelectionProfile profile,
        FrameOutlinePrototypeVisualFrameCandidate candidate,
        bool layoutGroupingMode)
    {
        var kind = candidate.Kind;
        if (string.Equals(profile.ProfileKey, "compact-object", StringComparison.OrdinalIgnoreCase))
        {
            return kind switch
            {
                "element" => 0.100,
                "image-block" => 0.100,
                "header" => 0.100,
                "card" => 0.120,
                "panel" => 0.120,
                "person" => 0.045,
                "button" => 0.012,
                "input-field" => 0.024,
                _ => 0.100
            };
        }

        if (string.Equals(profile.ProfileKey, "structured-text-panels", StringComparison.OrdinalIgnoreCase))
        {
            return kind switch
            {
                "text-block" => candidate.Source.Contains("foreground-box", StringComparison.OrdinalIgnoreCase)
                    ? 0.040
                    : 0.032,
                "panel" => 0.10,
                "card" => 0.10,
                "element" => 0.030,
                _ => 0.100
            };
        }

        if (string.Equals(profile.ProfileKey, "grouped-layout-page", StringComparison.OrdinalIgnoreCase))
        {
            return kind switch
            {
                "text-block" => candidate.Source.Contains("foreground-box", StringComparison.OrdinalIgnoreCase)
                    ? 0.040
                    : 0.035,
                "element" => 0.035,
                "image-block" => 0.18,
                "row-region" => 0.040,
                "column-region" => 0.260,
                "header" => 0.05,
                "panel" => 0.10,
                "card" => 0.10,
                _ => 0.100
            };
        }

        if (string.Equals(profile.ProfileKey, "sparse-objects", StringComparison.OrdinalIgnoreCase))
        {
            return kind switch
            {
                "element" => 0.028,
                "image-block" => 0.028,
                "person" => 0.040,
                "card" => 0.022,
                "panel" => 0.022,
                "header" => 0.022,
                "button" => 0.010,
                "input-field" => 0.016,
                _ => 0.024
            };
        }

        // In the generic table, text blocks and column regions aim larger in layout grouping mode,
        // at 0.055 against 0.008 and 0.26 against 0.22.
        return kind switch
        {
            "text-block" => layoutGroupingMode ? 0.055 : 0.008,
            "element" => 0.018,
            "button" => 0.012,
            "input-field" => 0.024,
            "person" => 0.045,
            "image-block" => 0.18,
            "row-region" => 0.14,
            "column-region" => layoutGroupingMode ? 0.26 : 0.22,
            "panel-region" => 0.18,
            "header" => 0.050,
            "dialog-body" => 0.24,
            "sidebar" => 0.14,
            "toolbar" => 0.08,
            "card" => 0.12,
            _ => 0.10
        };
    }

    /// <summary>
    /// Adds the bonuses and penalties specific to each named profile. Any other key gets 0, so only
    /// the shared scoring applies.
    /// </summary>
    private static double ResolveProfileSpecificScoreBonus(
        FrameOutlinePrototypeVisualFrameSelectionProfile profile,
        FrameOutlinePrototypeVisualFrameCandidate candidate,
        float areaRatio,
        float aspectRatio,
        float heightRatio,
        int edgeTouches)
    {
        if (string.Equals(profile.ProfileKey, "compact-object", StringComparison.OrdinalIgnoreCase))
        {
            var compactStructuralLeaf =
                candidate.ChildCount == 0 &&
                edgeTouches == 0 &&
                IsCompactStructuralKind(candidate.Kind) &&
                areaRatio is >= 0.015f and <= 0.200f &&
                aspectRatio is >= 0.18f and <= 1.10f;
            // The rawLabel bonus of 0.16 needs the attribute to be present and to match one of
            // three labels, ignoring case. It can stack with the 0.28 leaf bonus to give 0.44.
            var rawLabelBonus =
                candidate.Attributes.TryGetValue("rawLabel", out var rawLabel) &&
                (rawLabel.Equals("product", StringComparison.OrdinalIgnoreCase) ||
                 rawLabel.Equals("header", StringComparison.OrdinalIgnoreCase) ||
                 rawLabel.Equals("image", StringComparison.OrdinalIgnoreCase))
                    ? 0.16
                    : 0d;

            return (compactStructuralLeaf ? 0.28 : 0d) + rawLabelBonus;
        }

        if (string.Equals(profile.ProfileKey, "sparse-objects", StringComparison.OrdinalIgnoreCase))
        {
            var compactInnerLeaf =
                candidate.ChildCount == 0 &&
                edgeTouches == 0 &&
                IsCompactInnerKind(candidate.Kind) &&
                areaRatio is >= 0.0004f and <= 0.080f;
            // Only the first matching source counts: synthetic foreground objects get 0.26,
            // world-model boxes 0.02 and icon-model boxes -0.18.
            var synthesizedObjectBonus = candidate.Source.Contains("synthetic-foreground-object", StringComparison.OrdinalIgnoreCase)
                ? 0.26
                : candidate.Source.Contains("yolo-world:model", StringComparison.OrdinalIgnoreCase)
                    ? 0.02
                    : candidate.Source.Contains("yolo-icon:model", StringComparison.OrdinalIgnoreCase)
                        ? -0.18
                        : 0d;
            var tooFragmentedElementPenalty =
                candidate.Kind.Equals("element", StringComparison.OrdinalIgnoreCase) &&
                areaRatio < 0.0035f &&
                !candidate.Source.Contains("synthetic-foreground-object", StringComparison.OrdinalIgnoreCase)
                    ? 0.18
                    : 0d;

            return (compactInnerLeaf ? 0.14 : 0d) + synthesizedObjectBonus - tooFragmentedElementPenalty;
        }

        if (string.Equals(profile.ProfileKey, "structured-text-panels", StringComparison.OrdinalIgnoreCase))
        {
            var structuredPanelLeaf =
                candidate.Kind.Equals("text-block", StringComparison.OrdinalIgnoreCase) &&
                candidate.ChildCount == 0 &&
                edgeTouches == 0 &&
                areaRatio is >= 0.015f and <= 0.100f;
            var richnessBonus = candidate.Source.Contains("foreground-box", StringComparison.OrdinalIgnoreCase)
                ? 0.24
                : candidate.Source.Contains("text-block-group", StringComparison.OrdinalIgnoreCase)
                    ? 0.14
                    : 0d;
            var panelLikeBonus = structuredPanelLeaf && aspectRatio >= 1.6f ? 0.16 : 0d;
            return richnessBonus + panelLikeBonus;
        }

        if (string.Equals(profile.ProfileKey, "grouped-layout-page", StringComparison.OrdinalIgnoreCase))
        {
            // Table-like column regions are favoured. For example, a column covering 20% of the
            // image and 70% of its height while touching one edge gets 0.42 + 0.30 = 0.72.
            var tableLikeColumnBonus =
                candidate.Kind.Equals("column-region", StringComparison.OrdinalIgnoreCase) &&
                areaRatio is >= 0.14f and <= 0.34f &&
                edgeTouches is >= 1 and <= 2
                    ? 0.42
                    : 0d;
            var tallTableBonus =
                candidate.Kind.Equals("column-region", StringComparison.OrdinalIgnoreCase) &&
                areaRatio is >= 0.18f and <= 0.34f &&
                heightRatio >= 0.6f &&
                edgeTouches >= 1
                    ? 0.30
                    : 0d;
            var limitedColumnPenalty =
                candidate.Kind.Equals("column-region", StringComparison.OrdinalIgnoreCase) &&
                areaRatio <= 0.18f &&
                heightRatio <= 0.40f &&
                edgeTouches <= 1
                    ? 0.24
                    : 0d;
            var wideRowChromeBonus =
                candidate.Kind.Equals("row-region", StringComparison.OrdinalIgnoreCase) &&
                areaRatio is >= 0.02f and <= 0.08f &&
                aspectRatio is >= 1.2f and <= 2.4f &&
                edgeTouches <= 1
                    ? 0.38
                    : 0d;
            var microTextBonus =
                candidate.Kind.Equals("text-block", StringComparison.OrdinalIgnoreCase) &&
                candidate.ChildCount == 0 &&
                edgeTouches <= 1 &&
                areaRatio is >= 0.02f and <= 0.100f &&
                (candidate.Source.Contains("foreground-box", StringComparison.OrdinalIgnoreCase) ||
                 candidate.Source.Contains("text-block-group", StringComparison.OrdinalIgnoreCase))
                    ? 0.28
                    : 0d;
            var sparseIconElementBonus =
                candidate.Kind.Equals("element", StringComparison.OrdinalIgnoreCase) &&
                candidate.Source.Contains("synthetic-foreground-object", StringComparison.OrdinalIgnoreCase) &&
                edgeTouches <= 1 &&
                areaRatio is >= 0.02f and <= 0.12f &&
                aspectRatio >= 1.15f
                    ? 0.24
                    : 0d;
            var expandedElementPenalty =
                candidate.Kind.Equals("element", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(candidate.ParentFrameId) &&
                !candidate.Source.Contains("synthetic-foreground-object", StringComparison.OrdinalIgnoreCase) &&
                areaRatio is >= 0.015f and <= 0.070f
                    ? 0.26
                    : 0d;
            // Row regions covering 10% or more of the image lose 1.05, which in practice sinks
            // them below most other candidates.
            var overExpandedRowPenalty =
                candidate.Kind.Equals("row-region", StringComparison.OrdinalIgnoreCase) &&
                areaRatio >= 0.10f
                    ? 1.05
                    : 0d;
            var overExpandedColumnPenalty =
                candidate.Kind.Equals("column-region", StringComparison.OrdinalIgnoreCase) &&
                areaRatio >= 0.36f
                    ? 0.18
                    : 0d;

            return tableLikeColumnBonus +
                   tallTableBonus +
                   wideRowChromeBonus +
                   microTextBonus +
                   sparseIconElementBonus -
                   limitedColumnPenalty -
                   expandedElementPenalty -
                   overExpandedRowPenalty -
                   overExpandedColumnPenalty;
        }

        return 0d;
    }

    /// <summary>
    /// True when outer is strictly larger, covers at least 85% of inner and has at least 1.5 times
    /// its area. For example, 200x100 around 100x50 qualifies with coverage 1 and multiplier 4.
    /// </summary>
    private static bool ContainsSubstantially(Int32Rect outer, Int32Rect inner)
    {
        if (Area(outer) <= Area(inner))
        {
            return false;
        }

        var intersectionX = Math.Max(outer.X, inner.X);
        var intersectionY = Math.Max(outer.Y, inner.Y);
        var intersectionRight = Math.Min(outer.X + outer.Width, inner.X + inner.Width);
        var intersectionBottom = Math.Min(outer.Y + outer.Height, inner.Y + inner.Height);
        var intersectionWidth = Math.Max(0, intersectionRight - intersectionX);
        var intersectionHeight = Math.Max(0, intersectionBottom - intersectionY);

        // Coverage is the intersection area over inner's area. Disjoint boxes clamp to zero width
        // or height here, so the coverage is 0.
        var coverage = (intersectionWidth * intersectionHeight) / Math.Max(1f, Area(inner));
        var areaMultiplier = Area(outer) / Math.Max(1f, Area(inner));
        return coverage >= 0.85f && areaMultiplier >= 1.5f;
    }

    /// <summary>
    /// Orders the two boxes by area and tests close nesting: at least 92% coverage and 1.2 to 6
    /// times the area. On a tie, first is reported as smaller and the test fails, because equal
    /// areas never count as containment.
    /// </summary>
    private static bool IsContainmentDuplicate(Int32Rect first, Int32Rect second, out Int32Rect smaller, out Int32Rect larger)
    {
        smaller = Area(first) <= Area(second) ? first : second;
        larger = Area(first) <= Area(second) ? second : first;
        if (Area(larger) <= Area(smaller))
        {
            return false;
        }

        var intersectionX = Math.Max(larger.X, smaller.X);
        var intersectionY = Math.Max(larger.Y, smaller.Y);
        var intersectionRight = Math.Min(larger.X + larger.Width, smaller.X + smaller.Width);
        var intersectionBottom = Math.Min(larger.Y + larger.Height, smaller.Y + smaller.Height);
        var intersectionWidth = Math.Max(0, intersectionRight - intersectionX);
        var intersectionHeight = Math.Max(0, intersectionBottom - intersectionY);

        // Example: a 100x50 box fully inside a 150x50 box gives a coverage of 1 and a multiplier
        // of 1.5, so the pair counts as a containment duplicate.
        var smallerCoverage = (intersectionWidth * intersectionHeight) / Math.Max(1f, Area(smaller));
        var areaMultiplier = Area(larger) / Math.Max(1f, Area(smaller));
        return smallerCoverage >= 0.92f &&
               areaMultiplier >= 1.2f &&
               areaMultiplier <= 6.0f;
    }

    /// <summary>
    /// Exact match of all four fields, used to work out which of two records holds the smaller or
    /// the larger rectangle.
    /// </summary>
    private static bool AreEqualBounds(Int32Rect left, Int32Rect right)
    {
        return left.X == right.X &&
               left.Y == right.Y &&
               left.Width == right.Width &&
               left.Height == right.Height;
    }

    /// <summary>
    /// Returns 0 when the centres match and 1 when the inner centre sits on the outer edge along
    /// the worse axis. The half-size is clamped to at least 1 to avoid dividing by zero.
    /// </summary>
    private static float ComputeCenterOffsetRatio(Int32Rect inner, Int32Rect outer)
    {
        var innerCenterX = inner.X + inner.Width / 2f;
        var innerCenterY = inner.Y + inner.Height / 2f;
        var outerCenterX = outer.X + outer.Width / 2f;
        var outerCenterY = outer.Y + outer.Height / 2f;

        var xOffset = Math.Abs(innerCenterX - outerCenterX) / Math.Max(1f, outer.Width / 2f);
        var yOffset = Math.Abs(innerCenterY - outerCenterY) / Math.Max(1f, outer.Height / 2f);
        return Math.Max(xOffset, yOffset);
    }

    /// <summary>
    /// A side counts as touching when it lies within 2 pixels of the matching image border. The
    /// result ranges from 0 to 4.
    /// </summary>
    private static int CountEdgeTouches(Int32Rect bounds, int imageWidth, int imageHeight)
    {
        var touches = 0;
        if (bounds.X <= 2)
        {
            touches++;
        }

        if (bounds.Y <= 2)
        {
            touches++;
        }

        if (bounds.X + bounds.Width >= imageWidth - 2)
        {
            touches++;
        }

        if (bounds.Y + bounds.Height >= imageHeight - 2)
        {
            touches++;
        }

        return touches;
    }

    /// <summary>
    /// Distance from the image centre divided by half the diagonal, so 0 is the centre and 1 is a
    /// corner. An image with no size returns 0.
    /// </summary>
    private static float ComputeNormalizedCenterDistance(float centerX, float centerY, int imageWidth, int imageHeight)
    {
        var dx = centerX - imageWidth / 2f;
        var dy = centerY - imageHeight / 2f;
        var maxDistance = Math.Sqrt(imageWidth * imageWidth + imageHeight * imageHeight) / 2d;
        if (maxDistance <= 0d)
        {
            return 0f;
        }

        return (float)(Math.Sqrt(dx * dx + dy * dy) / maxDistance);
    }

    /// <summary>
    /// Standard intersection over union. It returns 0 for disjoint boxes, and also when the union
    /// is not positive, such as two empty boxes.
    /// </summary>
    private static float ComputeIoU(Int32Rect left, Int32Rect right)
    {
        var intersectionX = Math.Max(left.X, right.X);
        var intersectionY = Math.Max(left.Y, right.Y);
        var intersectionRight = Math.Min(left.X + left.Width, right.X + right.Width);
        var intersectionBottom = Math.Min(left.Y + left.Height, right.Y + right.Height);
        var intersectionWidth = Math.Max(0, intersectionRight - intersectionX);
        var intersectionHeight = Math.Max(0, intersectionBottom - intersectionY);
        var intersection = intersectionWidth * intersectionHeight;
        var union = Area(left) + Area(right) - intersection;

        if (union <= 0f)
        {
            return 0f;
        }

        return intersection / union;
    }

    /// <summary>
    /// Width times height is computed in integer arithmetic and then widened to float, so callers
    /// get floating-point division in the ratios.
    /// </summary>
    private static float Area(Int32Rect rect)
    {
        return rect.Width * rect.Height;
    }

    /// <summary>
    /// Pairs a candidate with its computed score. IsPromoted marks frames replaced by an ancestor,
    /// and those sort first in the promotion pass.
    /// </summary>
    private sealed record ScoredCandidate(
        FrameOutlinePrototypeVisualFrameCandidate Candidate,
        double SelectionScore,
        bool IsPromoted);

    /// <summary>
    /// Outcome of the cross-kind nesting check. None leaves both frames, KeepExisting drops
    /// incoming, and ReplaceExistingWithIncoming swaps incoming into the existing slot.
    /// </summary>
    private enum ContainmentResolution
    {
        None,
        KeepExisting,
        ReplaceExistingWithIncoming
    }
}
