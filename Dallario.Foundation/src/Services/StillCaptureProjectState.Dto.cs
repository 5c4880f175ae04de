/*
 * Declares two immutable positional records: flood-fill runs and annotation style entries, whose
 * two redaction fields are optional.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace Dallario.Services;

/// <summary>
/// Records compare by value, so two runs with the same Y, StartX and Length are equal.
/// </summary>
internal sealed record StillCaptureProjectFloodFillRun(int Y, int StartX, int Length);

/// <summary>
/// The generated equality compares StrokeDashArray by reference, not by its contents. The redaction
/// fields default to null, so callers can leave them out.
/// </summary>
internal sealed record StillCaptureProjectAnnotationStyleEntry(
    string Key,
    string Label,
    string FamilyKey,
    string FamilyLabel,
    string ShortLabel,
    string Description,
    bool IsCustom,
    string? StrokeColor,
    double StrokeThickness,
    double StrokeOpacity,
    string? FillColor,
    double FillOpacity,
    IReadOnlyList<double> StrokeDashArray,
    string? RedactionEffectKind = null,
    int? RedactionEffectStrength = null);
