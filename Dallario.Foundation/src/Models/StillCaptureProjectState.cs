/*
 * Holds a still-capture project: its captures, the current one and its annotations, and the guide
 * title, subtitle and steps.
 */
namespace Dallario.Models;

public sealed record StillCaptureProjectState(
    IReadOnlyList<CaptureSnapshot> Captures,
    int CurrentCaptureIndex,
    IReadOnlyList<AnnotationElement> CurrentAnnotations,
    string GuideDocumentTitle,
    string GuideDocumentSubtitle,
    bool HasExplicitGuideDraft,
    IReadOnlyList<GuideDraftStateEntry> GuideSteps);
