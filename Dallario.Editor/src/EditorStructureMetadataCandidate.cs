/*
 * An immutable record pairing a target's bounds and path points with its kind, label, optional
 * confidence and specificity depth.
 */
using System.Collections.Generic;
using System.Windows;

namespace Dallario;

internal sealed record EditorStructureMetadataCandidate(
    EditorStructureMetadataCandidateType CandidateType,
    string TargetId,
    Rect Bounds,
    IReadOnlyList<Point> PathPoints,
    string Kind,
    string Label,
    double? Confidence,
    int SpecificityDepth);
