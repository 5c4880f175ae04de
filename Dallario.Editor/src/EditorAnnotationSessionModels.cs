/*
 * Declares two immutable records: a snapshot of the annotation selection with its frame, and the
 * outcome of an annotation edit.
 */
using System.Collections.Generic;
using Dallario.Models;

namespace Dallario;

/// <summary>
/// Record equality compares the list fields by reference, so equal contents alone do not make two
/// snapshots equal.
/// </summary>
internal sealed record EditorAnnotationSelectionViewState(
    AnnotationElement? SelectedAnnotation,
    IReadOnlyList<AnnotationElement> SelectedAnnotations,
    int SelectedAnnotationCount,
    bool HasSelectedAnnotation,
    IReadOnlyList<AnnotationSelectionHandle> SelectionHandles,
    bool ShowSelectionHandles,
    bool CanEditAnnotationText,
    string AnnotationTextDraft,
    double SelectionFrameLeft,
    double SelectionFrameTop,
    double SelectionFrameWidth,
    double SelectionFrameHeight,
    double SelectionFrameRight,
    double SelectionFrameBottom);

/// <summary>
/// WasApplied tells whether the edit took effect.
/// </summary>
internal sealed record EditorAnnotationMutationResult(
    bool WasApplied,
    AnnotationElement? SelectedAnnotation,
    IReadOnlyList<AnnotationElement> SelectedAnnotations,
    WorkflowStatus WorkflowStatus);
