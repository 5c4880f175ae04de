/*
 * Assigns a selection profile to a set of detected frame candidates by counting candidates per
 * kind and then running a fixed chain of profile tests in priority order, where the first test
 * that passes decides the result and Generic is the fallback. Some tests use only the kind counts,
 * while others re-scan the candidates with geometry helpers: area as a share of the image, how
 * many image borders a box touches, and which quadrant holds its centre. The class holds no state,
 * so calls are independent and need no setup or ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Dallario.Services;

internal sealed class FrameOutlinePrototypeVisualFrameSelectionProfileService
{
    /// <summary>
    /// Order decides ties. A set that would pass both the dense-people and the grouped-layout tests
    /// gets DensePeople, because that test runs first and returns at once.
    /// </summary>
    public FrameOutlinePrototypeVisualFrameSelectionProfile Resolve(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates,
        int imageWidth,
        int imageHeight)
    {
        // An empty list returns before any counting or predicate runs.
        if (candidates.Count == 0)
        {
            return FrameOutlinePrototypeVisualFrameSelectionProfile.Generic;
        }

        // Counts candidates that belong to any group, whatever their kind.
        var groupedCount = candidates.Count(candidate => candidate.GroupKind is not null);
        // Kind matching is case-insensitive, so "Button" and "button" both count.
        var textBlockCount = CountByKind(candidates, "text-block");
        var buttonCount = CountByKind(candidates, "button");
        var personCount = CountByKind(candidates, "person");
        var cardCount = CountByKind(candidates, "card");
        var panelCount = CountByKind(candidates, "panel");
        var sidebarCount = CountByKind(candidates, "sidebar");
        var toolbarCount = CountByKind(candidates, "toolbar");
        var headerCount = CountByKind(candidates, "header");
        var dialogBodyCount = CountByKind(candidates, "dialog-body");
        var imageBlockCount = CountByKind(candidates, "image-block");
        var elementCount = CountByKind(candidates, "element");
        var inputFieldCount = CountByKind(candidates, "input-field");
        // An image-block adds to both the object-like sum and the layout-container sum on the next
        // line.
        var objectLikeCount = elementCount + imageBlockCount + personCount + buttonCount + inputFieldCount;
        var layoutContainerCount = cardCount + panelCount + sidebarCount + toolbarCount + headerCount + dialogBodyCount + imageBlockCount;

        if (IsDensePeopleProfile(candidates, groupedCount, objectLikeCount, imageWidth, imageHeight))
        {
            return FrameOutlinePrototypeVisualFrameSelectionProfile.DensePeople;
        }

        if (IsOverlayUiProfile(buttonCount, textBlockCount, groupedCount, personCount, candidates, imageWidth, imageHeight))
        {
            return FrameOutlinePrototypeVisualFrameSelectionProfile.OverlayUi;
        }

        if (IsCompactObjectProfile(candidates, groupedCount, textBlockCount, personCount, layoutContainerCount, imageWidth, imageHeight))
        {
            return FrameOutlinePrototypeVisualFrameSelectionProfile.CompactObject;
        }

        if (IsSparseObjectsProfile(objectLikeCount, groupedCount, textBlockCount, candidates, imageWidth, imageHeight))
        {
            return FrameOutlinePrototypeVisualFrameSelectionProfile.SparseObjects;
        }

        // Runs before the grouped-page test, so with 2 groups, 5 text blocks, 1 card, 1 panel and
        // 1 image block the result is StructuredTextPanels even though the page test would also
        // pass.
        if (IsStructuredTextPanelsProfile(textBlockCount, groupedCount, personCount, buttonCount, cardCount, panelCount))
        {
            return FrameOutlinePrototypeVisualFrameSelectionProfile.StructuredTextPanels;
        }

        if (IsGroupedLayoutPageProfile(
                groupedCount,
                textBlockCount,
                buttonCount,
                inputFieldCount,
                sidebarCount,
                toolbarCount,
                dialogBodyCount,
                cardCount,
                panelCount,
                imageBlockCount))
        {
            return FrameOutlinePrototypeVisualFrameSelectionProfile.GroupedLayoutPage;
        }

        // This is the broadest test: a single grouped candidate is enough to pass it.
        if (IsGroupedLayoutProfile(groupedCount, textBlockCount, layoutContainerCount))
        {
            return FrameOutlinePrototypeVisualFrameSelectionProfile.GroupedLayout;
        }

        return FrameOutlinePrototypeVisualFrameSelectionProfile.Generic;
    }

    private static bool IsDensePeopleProfile(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates,
        int groupedCount,
        int objectLikeCount,
        int imageWidth,
        int imageHeight)
    {
        // Counts only people whose box covers at least 2.5% of the image, for example 125x200 in a
        // 1000x1000 image.
        var personCandidateCount = candidates.Count(candidate =>
            candidate.Kind.Equals("person", StringComparison.OrdinalIgnoreCase) &&
            ResolveAreaRatio(candidate.Bounds, imageWidth, imageHeight) >= 0.025f);
        if (personCandidateCount >= 6)
        {
            return true;
        }

        // The second path accepts fewer people only when nothing is grouped and people make up
        // about half of the object-like candidates. With 4 large people and objectLikeCount 7,
        // Math.Max(3, 3) is 3 and the test passes; with objectLikeCount 10 the bar is 5 and it
        // fails. objectLikeCount includes small people as well.
        return groupedCount == 0 && personCandidateCount >= 4 && personCandidateCount >= Math.Max(3, objectLikeCount / 2);
    }

    private static bool IsOverlayUiProfile(
        int buttonCount,
        int textBlockCount,
        int groupedCount,
        int personCount,
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates,
        int imageWidth,
        int imageHeight)
    {
        if (groupedCount != 0 || personCount != 0 || buttonCount < 2 || textBlockCount < 1)
        {
            return false;
        }

        // Counts candidates of any kind that cover 0.5% to 50% of the image and touch no border,
        // which picks out boxes that float inside the frame.
        var compactOverlayCount = candidates.Count(candidate =>
        {
            var areaRatio = ResolveAreaRatio(candidate.Bounds, imageWidth, imageHeight);
            return areaRatio >= 0.005f &&
                   areaRatio <= 0.50f &&
                   CountEdgeTouches(candidate.Bounds, imageWidth, imageHeight) == 0;
        });
        return compactOverlayCount >= 3;
    }

    private static bool IsCompactObjectProfile(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates,
        int groupedCount,
        int textBlockCount,
        int personCount,
        int layoutContainerCount,
        int imageWidth,
        int imageHeight)
    {
        if (personCount != 0)
        {
            return false;
        }

        // A strong seed relaxes the limits to at most 3 groups and 10 text blocks. Without a seed,
        // the fallback below needs no groups at all.
        if (HasStrongCompactObjectSeed(candidates, imageWidth, imageHeight) &&
            groupedCount <= 3 &&
            textBlockCount <= 10)
        {
            return true;
        }

        if (groupedCount != 0 || textBlockCount > 3 || layoutContainerCount > 6)
        {
            return false;
        }

        // The fallback needs an ungrouped leaf of an object-like kind that touches no border and
        // covers 1% to 24% of the image. Its width/height ratio must be 0.18 to 1.10, so it is
        // taller than wide or close to square. Height is floored at 1 to avoid dividing by zero.
        return candidates.Any(candidate =>
        {
            if (candidate.GroupKind is not null || candidate.ChildCount != 0 || !IsObjectLikeKind(candidate.Kind))
            {
                return false;
            }

            var areaRatio = ResolveAreaRatio(candidate.Bounds, imageWidth, imageHeight);
            var aspectRatio = (double)candidate.Bounds.Width / Math.Max(1, candidate.Bounds.Height);
            return candidate.Confidence >= 0.05 &&
                   CountEdgeTouches(candidate.Bounds, imageWidth, imageHeight) == 0 &&
                   areaRatio >= 0.010f &&
                   areaRatio <= 0.24f &&
                   aspectRatio >= 0.18 &&
                   aspectRatio <= 1.10;
        });
    }

    private static bool HasStrongCompactObjectSeed(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates,
        int imageWidth,
        int imageHeight)
    {
        return candidates.Any(candidate =>
        {
            // A seed must carry a "rawLabel" attribute equal to product, header or image, compared
            // without regard to case. Candidates without that key are rejected.
            if (candidate.GroupKind is not null ||
                candidate.ChildCount != 0 ||
                !IsObjectLikeKind(candidate.Kind) ||
                !candidate.Attributes.TryGetValue("rawLabel", out var rawLabel) ||
                (!rawLabel.Equals("product", StringComparison.OrdinalIgnoreCase) &&
                 !rawLabel.Equals("header", StringComparison.OrdinalIgnoreCase) &&
                 !rawLabel.Equals("image", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            var areaRatio = ResolveAreaRatio(candidate.Bounds, imageWidth, imageHeight);
            var aspectRatio = (double)candidate.Bounds.Width / Math.Max(1, candidate.Bounds.Height);
            return candidate.Confidence >= 0.08 &&
                   CountEdgeTouches(candidate.Bounds, imageWidth, imageHeight) == 0 &&
                   areaRatio >= 0.008f &&
                   areaRatio <= 0.26f &&
                   aspectRatio >= 0.16 &&
                   aspectRatio <= 1.20;
        });
    }

    private static bool IsSparseObjectsProfile(
        int objectLikeCount,
        int groupedCount,
        int textBlockCount,
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates,
        int imageWidth,
        int imageHeight)
    {
        // The strong signal is tried first and skips the group, text-block and count limits used
        // by the path below.
        if (HasStrongSparseObjectSignal(candidates, groupedCount, textBlockCount, objectLikeCount, imageWidth, imageHeight))
        {
            return true;
        }

        if (groupedCount != 0 || textBlockCount > 3 || objectLikeCount < 6)
        {
            return false;
        }

        // Counts object-like candidates that touch no border and cover 0.04% to 8% of the image.
        var objectIsolationCount = candidates.Count(candidate =>
        {
            if (!IsObjectLikeKind(candidate.Kind) || CountEdgeTouches(candidate.Bounds, imageWidth, imageHeight) != 0)
            {
                return false;
            }

            var areaRatio = ResolveAreaRatio(candidate.Bounds, imageWidth, imageHeight);
            return areaRatio >= 0.0004f && areaRatio <= 0.08f;
        });
        return objectIsolationCount >= 4;
    }

    private static bool HasStrongSparseObjectSignal(
        IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates,
        int groupedCount,
        int textBlockCount,
        int objectLikeCount,
        int imageWidth,
        int imageHeight)
    {
        // This early exit avoids scanning when there are too few object-like candidates to ever
        // reach 8 strong ones.
        if (objectLikeCount < 8)
        {
            return false;
        }

        var strongObjectCandidates = candidates
            .Where(candidate =>
            {
                // Only ungrouped leaves whose Source contains the synthetic foreground marker
                // qualify. Touching one border is allowed, but touching two or more is not.
                if (candidate.GroupKind is not null ||
                    candidate.ChildCount != 0 ||
                    !candidate.Source.Contains("synthetic-foreground-object", StringComparison.OrdinalIgnoreCase) ||
                    !IsObjectLikeKind(candidate.Kind) ||
                    CountEdgeTouches(candidate.Bounds, imageWidth, imageHeight) > 1)
                {
                    return false;
                }

                // An absolute floor of 48 pixels per side, applied whatever the image size.
                if (candidate.Bounds.Width < 48 || candidate.Bounds.Height < 48)
                {
                    return false;
                }

                var areaRatio = ResolveAreaRatio(candidate.Bounds, imageWidth, imageHeight);
                var aspectRatio = (double)candidate.Bounds.Width / Math.Max(1, candidate.Bounds.Height);
                return areaRatio >= 0.0004f &&
                       areaRatio <= 0.08f &&
                       aspectRatio >= 0.16 &&
                       aspectRatio <= 2.40;
            })
            .ToArray();
        if (strongObjectCandidates.Length < 8)
        {
            return false;
        }

        // The objects must be spread out, with centres in at least 3 of the 4 quadrants.
        var populatedQuadrants = strongObjectCandidates
            .Select(candidate => ResolveQuadrant(candidate.Bounds, imageWidth, imageHeight))
            .Distinct()
            .Count();
        // Among the strong objects, at least 6 must cover 0.4% of the image or more.
        var largerObjectCount = strongObjectCandidates.Count(candidate => ResolveAreaRatio(candidate.Bounds, imageWidth, imageHeight) >= 0.004f);
        return populatedQuadrants >= 3 &&
               largerObjectCount >= 6 &&
               strongObjectCandidates.Length >= 8;
    }

    private static bool IsStructuredTextPanelsProfile(
        int textBlockCount,
        int groupedCount,
        int personCount,
        int buttonCount,
        int cardCount,
        int panelCount)
    {
        // Rewards text-heavy layouts with at least two card or panel containers, few buttons, no
        // people and limited grouping.
        return groupedCount <= 3 &&
               personCount == 0 &&
               buttonCount <= 1 &&
               textBlockCount >= 4 &&
               cardCount + panelCount >= 2;
    }

    private static bool IsGroupedLayoutProfile(
        int groupedCount,
        int textBlockCount,
        int layoutContainerCount)
    {
        return groupedCount >= 1 || (textBlockCount >= 3 && layoutContainerCount >= 2) || textBlockCount >= 5;
    }

    private static bool IsGroupedLayoutPageProfile(
        int groupedCount,
        int textBlockCount,
        int buttonCount,
        int inputFieldCount,
        int sidebarCount,
        int toolbarCount,
        int dialogBodyCount,
        int cardCount,
        int panelCount,
        int imageBlockCount)
    {
        // Any input field, sidebar or toolbar, more than one button or dialog body, fewer than 2
        // groups or fewer than 4 text blocks rules out a grouped page.
        if (groupedCount < 2 ||
            textBlockCount < 4 ||
            buttonCount > 1 ||
            inputFieldCount != 0 ||
            sidebarCount != 0 ||
            toolbarCount != 0 ||
            dialogBodyCount > 1)
        {
            return false;
        }

        var structuredPanelCount = cardCount + panelCount;
        // Passes with an image block present, or with at most one card or panel. For example, 2
        // cards and no image block fail here and fall through to GroupedLayout.
        return imageBlockCount >= 1 || structuredPanelCount <= 1;
    }

    /// <summary>
    /// This set is wider than the objectLikeCount sum in Resolve, which leaves out card, panel and
    /// header.
    /// </summary>
    private static bool IsObjectLikeKind(string kind)
    {
        return kind.Equals("element", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("image-block", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("person", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("button", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("input-field", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("card", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("panel", StringComparison.OrdinalIgnoreCase) ||
               kind.Equals("header", StringComparison.OrdinalIgnoreCase);
    }

    private static int CountByKind(IReadOnlyList<FrameOutlinePrototypeVisualFrameCandidate> candidates, string kind)
    {
        return candidates.Count(candidate => candidate.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase));
    }

    private static float ResolveAreaRatio(Int32Rect bounds, int imageWidth, int imageHeight)
    {
        // The division is in float. The Math.Max floor keeps a zero-sized image from dividing by
        // zero. Example: a 200x100 box in a 1000x800 image gives 20000 / 800000 = 0.025.
        return (bounds.Width * bounds.Height) / Math.Max(1f, imageWidth * imageHeight);
    }

    private static int ResolveQuadrant(Int32Rect bounds, int imageWidth, int imageHeight)
    {
        // The box centre decides the quadrant, and a centre exactly on the midline counts as right
        // or bottom. The results are 0 top-left, 1 top-right, 2 bottom-left and 3 bottom-right.
        var centerX = bounds.X + bounds.Width / 2f;
        var centerY = bounds.Y + bounds.Height / 2f;
        var isRight = centerX >= imageWidth / 2f;
        var isBottom = centerY >= imageHeight / 2f;

        return (isRight, isBottom) switch
        {
            (false, false) => 0,
            (true, false) => 1,
            (false, true) => 2,
            _ => 3
        };
    }

    private static int CountEdgeTouches(Int32Rect bounds, int imageWidth, int imageHeight)
    {
        var count = 0;
        // Each border is counted once, with a 2-pixel tolerance, so the result runs from 0 to 4. A
        // box covering the whole image scores 4, and a box starting at X = 1 counts as touching
        // the left border.
        if (bounds.X <= 2)
        {
            count++;
        }

        if (bounds.Y <= 2)
        {
            count++;
        }

        if (bounds.X + bounds.Width >= imageWidth - 2)
        {
            count++;
        }

        if (bounds.Y + bounds.Height >= imageHeight - 2)
        {
            count++;
        }

        return count;
    }
}
