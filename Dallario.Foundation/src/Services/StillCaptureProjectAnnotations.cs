/*
 * Records that hold one annotation's saved data. Only Type and Style are required; every other
 * field defaults to null, so one record shape can hold different kinds of annotation, and a reader
 * must check which fields are set.
 */
using System.Collections.Generic;

namespace Dallario.Services;

/// <summary>
/// Record equality compares Points and FloodFillRuns with the list's own Equals, which for arrays
/// and List&lt;T&gt; is reference identity.
/// </summary>
internal sealed record StillCaptureProjectAnnotationEntry(
    string Type,
    StillCaptureProjectAnnotationStyleEntry Style,
    double? Left = null,
    double? Top = null,
    double? Width = null,
    double? Height = null,
    double? SourceLeft = null,
    double? SourceTop = null,
    double? SourceWidth = null,
    double? SourceHeight = null,
    double? DisplayLeft = null,
    double? DisplayTop = null,
    double? DisplayWidth = null,
    double? DisplayHeight = null,
    double? StartX = null,
    double? StartY = null,
    double? EndX = null,
    double? EndY = null,
    string? Text = null,
    string? GlyphKey = null,
    string? FontFamilyName = null,
    string? CalloutVariant = null,
    int? Number = null,
    string? StepMarkerVariant = null,
    double? Size = null,
    int? PixelBlockSize = null,
    int? PixelWidth = null,
    int? PixelHeight = null,
    IReadOnlyList<StillCaptureProjectPoint>? Points = null,
    IReadOnlyList<StillCaptureProjectFloodFillRun>? FloodFillRuns = null);

/// <summary>
/// A value-equal X/Y pair, so new(1.5, 2) equals another new(1.5, 2).
/// </summary>
internal sealed record StillCaptureProjectPoint(double X, double Y);
