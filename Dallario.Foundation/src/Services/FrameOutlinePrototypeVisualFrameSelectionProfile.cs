/*
 * Holds a fixed set of immutable selection profiles. Each profile is a record that bundles kind
 * filters, per-kind caps, confidence and area thresholds, a frame limit, an edge-touch limit and
 * container-promotion settings. The eight static instances are built once, on first use of the
 * type, through two helpers that give every kind set and cap map case-insensitive keys. Kind names
 * are plain strings, so a misspelled kind in one list is not detected here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallario.Services;

/// <summary>
/// Record value equality compares the set and map members by reference, so two profiles built from
/// separate but identical lists are not equal. In every profile below, the MaxPerKind keys are
/// exactly the AllowedKinds, PreferredKinds is a subset of AllowedKinds, and no allowed kind is
/// also disallowed. Every profile uses the same five promotion multipliers: 1.15, 3.2, 1.9, 1.9 and
/// 0.6.
/// </summary>
internal sealed record FrameOutlinePrototypeVisualFrameSelectionProfile(
    string ProfileKey,
    bool RequireLeaf,
    bool AllowGrouped,
    IReadOnlySet<string> AllowedKinds,
    IReadOnlySet<string> PreferredKinds,
    IReadOnlyDictionary<string, int> MaxPerKind,
    IReadOnlySet<string> DisallowedKinds,
    double MinConfidence,
    float MinAreaRatio,
    float MaxAreaRatio,
    int MaxFrames,
    int MaxImageEdgeTouches,
    bool PromoteContainerAncestors,
    IReadOnlySet<string> PromotionSourceKinds,
    IReadOnlySet<string> PromotionAncestorKinds,
    float PromotionMinAreaMultiplier,
    float PromotionMaxAreaMultiplier,
    float PromotionMaxWidthMultiplier,
    float PromotionMaxHeightMultiplier,
    float PromotionMaxCenterOffsetRatio)
{
    /// <summary>
    /// This is the broadest profile. It allows fifteen kinds, prefers all of them, disallows none
    /// and sets MinConfidence to zero. Its per-kind caps add up to 83 (18 for element and 12 for
    /// person, for example), well above its MaxFrames of 32. It is one of two profiles with
    /// promotion switched on.
    /// </summary>
    public static FrameOutlinePrototypeVisualFrameSelectionProfile Generic { get; } = new(
        ProfileKey: "generic",
        RequireLeaf: false,
        AllowGrouped: true,
        AllowedKinds: CreateSet("header", "dialog-body", "sidebar", "toolbar", "card", "panel", "image-block", "text-block", "element", "button", "input-field", "person", "row-region", "column-region", "panel-region"),
        PreferredKinds: CreateSet("header", "dialog-body", "sidebar", "toolbar", "card", "panel", "image-block", "text-block", "element", "button", "input-field", "person", "row-region", "column-region", "panel-region"),
        MaxPerKind: CreateMap(
            ("header", 1),
            ("dialog-body", 2),
            ("sidebar", 2),
            ("toolbar", 2),
            ("card", 6),
            ("panel", 6),
            ("image-block", 6),
            ("text-block", 8),
            ("element", 18),
            ("button", 10),
            ("input-field", 4),
            ("person", 12),
            ("row-region", 2),
            ("column-region", 2),
            ("panel-region", 2)),
        DisallowedKinds: CreateSet(),
        MinConfidence: 0,
        MinAreaRatio: 0.002f,
        MaxAreaRatio: 0.72f,
        MaxFrames: 32,
        MaxImageEdgeTouches: 4,
        PromoteContainerAncestors: true,
        PromotionSourceKinds: CreateSet("panel", "card", "image-block", "element", "button", "input-field", "text-block"),
        PromotionAncestorKinds: CreateSet("panel", "card", "header", "dialog-body", "sidebar", "toolbar"),
        PromotionMinAreaMultiplier: 1.15f,
        PromotionMaxAreaMultiplier: 3.2f,
        PromotionMaxWidthMultiplier: 1.9f,
        PromotionMaxHeightMultiplier: 1.9f,
        PromotionMaxCenterOffsetRatio: 0.6f);

    /// <summary>
    /// Allows only leaf frames, with grouping off, an area ratio from 0.015 to 0.2 and no
    /// image-edge touches. Its caps total 17 against a MaxFrames of 4. Button and input-field are
    /// allowed but not preferred, and each is capped at one. Promotion is off and both promotion
    /// sets are empty.
    /// </summary>
    public static FrameOutlinePrototypeVisualFrameSelectionProfile CompactObject { get; } = new(
        ProfileKey: "compact-object",
        RequireLeaf: true,
        AllowGrouped: false,
        AllowedKinds: CreateSet("element", "image-block", "card", "panel", "header", "person", "button", "input-field"),
        PreferredKinds: CreateSet("element", "image-block", "card", "header", "panel", "person"),
        MaxPerKind: CreateMap(
            ("element", 4),
            ("image-block", 2),
            ("card", 2),
            ("panel", 2),
            ("header", 1),
            ("person", 4),
            ("button", 1),
            ("input-field", 1)),
        DisallowedKinds: CreateSet("text-block", "row-region", "column-region", "panel-region", "sidebar", "toolbar", "dialog-body"),
        MinConfidence: 0.08,
        MinAreaRatio: 0.015f,
        MaxAreaRatio: 0.2f,
        MaxFrames: 4,
        MaxImageEdgeTouches: 0,
        PromoteContainerAncestors: false,
        PromotionSourceKinds: CreateSet(),
        PromotionAncestorKinds: CreateSet(),
        PromotionMinAreaMultiplier: 1.15f,
        PromotionMaxAreaMultiplier: 3.2f,
        PromotionMaxWidthMultiplier: 1.9f,
        PromotionMaxHeightMultiplier: 1.9f,
        PromotionMaxCenterOffsetRatio: 0.6f);

    /// <summary>
    /// Has the smallest area range of any profile, from 0.0004 to 0.08. Only element, image-block
    /// and person are allowed. Their caps of 24, 6 and 12 total 42, which is above MaxFrames of 24,
    /// so the element cap alone equals the frame limit.
    /// </summary>
    public static FrameOutlinePrototypeVisualFrameSelectionProfile SparseObjects { get; } = new(
        ProfileKey: "sparse-objects",
        RequireLeaf: true,
        AllowGrouped: false,
        AllowedKinds: CreateSet("element", "image-block", "person"),
        PreferredKinds: CreateSet("element", "image-block", "person"),
        MaxPerKind: CreateMap(("element", 24), ("image-block", 6), ("person", 12)),
        DisallowedKinds: CreateSet("text-block", "row-region", "column-region", "panel-region", "sidebar", "toolbar", "dialog-body"),
        MinConfidence: 0.01,
        MinAreaRatio: 0.0004f,
        MaxAreaRatio: 0.08f,
        MaxFrames: 24,
        MaxImageEdgeTouches: 0,
        PromoteContainerAncestors: false,
        PromotionSourceKinds: CreateSet(),
        PromotionAncestorKinds: CreateSet(),
        PromotionMinAreaMultiplier: 1.15f,
        PromotionMaxAreaMultiplier: 3.2f,
        PromotionMaxWidthMultiplier: 1.9f,
        PromotionMaxHeightMultiplier: 1.9f,
        PromotionMaxCenterOffsetRatio: 0.6f);

    /// <summary>
    /// Only person is allowed and preferred, and its cap of 12 equals MaxFrames, so the two limits
    /// coincide. DisallowedKinds is empty while AllowedKinds holds a single kind. Its MinConfidence
    /// of 0.3 is the highest of all the profiles, and it tolerates one image-edge touch.
    /// </summary>
    public static FrameOutlinePrototypeVisualFrameSelectionProfile DensePeople { get; } = new(
        ProfileKey: "dense-people",
        RequireLeaf: true,
        AllowGrouped: false,
        AllowedKinds: CreateSet("person"),
        PreferredKinds: CreateSet("person"),
        MaxPerKind: CreateMap(("person", 12)),
        DisallowedKinds: CreateSet(),
        MinConfidence: 0.3,
        MinAreaRatio: 0.015f,
        MaxAreaRatio: 0.14f,
        MaxFrames: 12,
        MaxImageEdgeTouches: 1,
        PromoteContainerAncestors: false,
        PromotionSourceKinds: CreateSet(),
        PromotionAncestorKinds: CreateSet(),
        PromotionMinAreaMultiplier: 1.15f,
        PromotionMaxAreaMultiplier: 3.2f,
        PromotionMaxWidthMultiplier: 1.9f,
        PromotionMaxHeightMultiplier: 1.9f,
        PromotionMaxCenterOffsetRatio: 0.6f);

    /// <summary>
    /// Allows buttons, text blocks, elements, one dialog-body and panels, and disallows person and
    /// all the region kinds. Panel is allowed with a cap of 2 but is not preferred. The caps total
    /// 13 against a MaxFrames of 6, and the area ratio may reach 0.5.
    /// </summary>
    public static FrameOutlinePrototypeVisualFrameSelectionProfile OverlayUi { get; } = new(
        ProfileKey: "overlay-ui",
        RequireLeaf: false,
        AllowGrouped: false,
        AllowedKinds: CreateSet("button", "text-block", "element", "dialog-body", "panel"),
        PreferredKinds: CreateSet("button", "text-block", "element", "dialog-body"),
        MaxPerKind: CreateMap(("button", 4), ("text-block", 3), ("element", 3), ("dialog-body", 1), ("panel", 2)),
        DisallowedKinds: CreateSet("row-region", "column-region", "panel-region", "sidebar", "toolbar", "person"),
        MinConfidence: 0.01,
        MinAreaRatio: 0.005f,
        MaxAreaRatio: 0.5f,
        MaxFrames: 6,
        MaxImageEdgeTouches: 0,
        PromoteContainerAncestors: false,
        PromotionSourceKinds: CreateSet(),
        PromotionAncestorKinds: CreateSet(),
        PromotionMinAreaMultiplier: 1.15f,
        PromotionMaxAreaMultiplier: 3.2f,
        PromotionMaxWidthMultiplier: 1.9f,
        PromotionMaxHeightMultiplier: 1.9f,
        PromotionMaxCenterOffsetRatio: 0.6f);

    /// <summary>
    /// Allows three kinds, each capped at 6, which matches MaxFrames of 6. Any one kind can
    /// therefore reach the whole limit. Its area ceiling of 0.1 is the second lowest of all
    /// profiles, after the 0.08 of SparseObjects.
    /// </summary>
    public static FrameOutlinePrototypeVisualFrameSelectionProfile StructuredTextPanels { get; } = new(
        ProfileKey: "structured-text-panels",
        RequireLeaf: false,
        AllowGrouped: false,
        AllowedKinds: CreateSet("text-block", "panel", "card"),
        PreferredKinds: CreateSet("text-block", "panel", "card"),
        MaxPerKind: CreateMap(("text-block", 6), ("panel", 6), ("card", 6)),
        DisallowedKinds: CreateSet("row-region", "column-region", "panel-region", "sidebar", "toolbar", "person"),
        MinConfidence: 0.01,
        MinAreaRatio: 0.01f,
        MaxAreaRatio: 0.1f,
        MaxFrames: 6,
        MaxImageEdgeTouches: 0,
        PromoteContainerAncestors: false,
        PromotionSourceKinds: CreateSet(),
        PromotionAncestorKinds: CreateSet(),
        PromotionMinAreaMultiplier: 1.15f,
        PromotionMaxAreaMultiplier: 3.2f,
        PromotionMaxWidthMultiplier: 1.9f,
        PromotionMaxHeightMultiplier: 1.9f,
        PromotionMaxCenterOffsetRatio: 0.6f);

    /// <summary>
    /// Allows grouping and fourteen kinds: Generic's list without person, which is disallowed here.
    /// Each region kind is capped at 4, and card, panel, text-block and element are capped at 8,
    /// for a total of 68 against a MaxFrames of 14. Promotion is on. It uses the same ancestor
    /// kinds as Generic, and its source set holds the same seven kinds listed in a different order.
    /// </summary>
    public static FrameOutlinePrototypeVisualFrameSelectionProfile GroupedLayout { get; } = new(
        ProfileKey: "grouped-layout",
        RequireLeaf: false,
        AllowGrouped: true,
        AllowedKinds: CreateSet("header", "dialog-body", "sidebar", "toolbar", "card", "panel", "image-block", "text-block", "element", "button", "input-field", "row-region", "column-region", "panel-region"),
        PreferredKinds: CreateSet("card", "row-region", "column-region", "panel-region", "panel", "text-block", "image-block", "header"),
        MaxPerKind: CreateMap(
            ("header", 2),
            ("dialog-body", 2),
            ("sidebar", 2),
            ("toolbar", 2),
            ("card", 8),
            ("panel", 8),
            ("image-block", 6),
            ("text-block", 8),
            ("element", 8),
            ("button", 6),
            ("input-field", 4),
            ("row-region", 4),
            ("column-region", 4),
            ("panel-region", 4)),
        DisallowedKinds: CreateSet("person"),
        MinConfidence: 0.01,
        MinAreaRatio: 0.01f,
        MaxAreaRatio: 0.55f,
        MaxFrames: 14,
        MaxImageEdgeTouches: 3,
        PromoteContainerAncestors: true,
        PromotionSourceKinds: CreateSet("panel", "card", "image-block", "text-block", "element", "button", "input-field"),
        PromotionAncestorKinds: CreateSet("panel", "card", "header", "dialog-body", "sidebar", "toolbar"),
        PromotionMinAreaMultiplier: 1.15f,
        PromotionMaxAreaMultiplier: 3.2f,
        PromotionMaxWidthMultiplier: 1.9f,
        PromotionMaxHeightMultiplier: 1.9f,
        PromotionMaxCenterOffsetRatio: 0.6f);

    /// <summary>
    /// Allows eight kinds, with at most one each of header, card, row-region and column-region. Its
    /// caps total 15 against a MaxFrames of 6. Its MinAreaRatio of 0.02 is the highest of all
    /// profiles. Promotion is off here even though grouping is allowed.
    /// </summary>
    public static FrameOutlinePrototypeVisualFrameSelectionProfile GroupedLayoutPage { get; } = new(
        ProfileKey: "grouped-layout-page",
        RequireLeaf: false,
        AllowGrouped: true,
        AllowedKinds: CreateSet("header", "card", "panel", "image-block", "text-block", "element", "row-region", "column-region"),
        PreferredKinds: CreateSet("column-region", "row-region", "text-block", "image-block", "element", "panel", "card"),
        MaxPerKind: CreateMap(
            ("header", 1),
            ("card", 1),
            ("panel", 2),
            ("image-block", 2),
            ("text-block", 3),
            ("element", 4),
            ("row-region", 1),
            ("column-region", 1)),
        DisallowedKinds: CreateSet("person", "button", "input-field", "sidebar", "toolbar", "dialog-body", "panel-region"),
        MinConfidence: 0.01,
        MinAreaRatio: 0.02f,
        MaxAreaRatio: 0.55f,
        MaxFrames: 6,
        MaxImageEdgeTouches: 3,
        PromoteContainerAncestors: false,
        PromotionSourceKinds: CreateSet(),
        PromotionAncestorKinds: CreateSet(),
        PromotionMinAreaMultiplier: 1.15f,
        PromotionMaxAreaMultiplier: 3.2f,
        PromotionMaxWidthMultiplier: 1.9f,
        PromotionMaxHeightMultiplier: 1.9f,
        PromotionMaxCenterOffsetRatio: 0.6f);

    /// <summary>
    /// Builds a HashSet that compares with ordinal case-insensitive rules, so "Header" and "header"
    /// count as one kind and duplicate entries collapse silently. Calling it with no arguments
    /// gives an empty set, which the profiles use for empty disallowed and promotion lists.
    /// </summary>
    private static IReadOnlySet<string> CreateSet(params string[] values) => new HashSet<string>(values, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the per-kind cap map with ordinal case-insensitive keys. Unlike CreateSet, it does
    /// not merge duplicates: ToDictionary throws ArgumentException. A repeated kind, even one
    /// differing only in case such as ("card", 6) and ("Card", 2), would therefore fail inside the
    /// static initializer and surface as TypeInitializationException on first use of the type.
    /// </summary>
    private static IReadOnlyDictionary<string, int> CreateMap(params (string Key, int Value)[] values) => values.ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase);
}
