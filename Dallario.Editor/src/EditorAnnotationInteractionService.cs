/*
 * Turns the editor's current annotation selection into view state, and applies text and style
 * edits to the selected annotations. Selection frames, handles, style application and hit testing
 * come from the selection service. Every committed edit goes through the session service's Replace
 * or ReplaceRange. The result records report whether anything changed and which annotations the
 * caller should treat as selected afterwards. Text edits build new CalloutAnnotation or
 * TextAnnotation instances, so callers must switch to the returned annotations. Hover cursor
 * resolution hit-tests against the session's annotation list.
 */
using System.Windows;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Holds no selection state of its own: every call receives the current selection, tool or draft as
/// arguments.
/// </summary>
internal sealed class EditorAnnotationInteractionService
{
    private readonly AnnotationSelectionService _annotationSelectionService;
    private readonly AnnotationSessionService _annotationSessionService;

    public EditorAnnotationInteractionService(
        AnnotationSelectionService annotationSelectionService,
        AnnotationSessionService annotationSessionService)
    {
        _annotationSelectionService = annotationSelectionService ?? throw new ArgumentNullException(nameof(annotationSelectionService));
        _annotationSessionService = annotationSessionService ?? throw new ArgumentNullException(nameof(annotationSessionService));
    }

    /// <summary>
    /// A null annotation maps to the empty-selection state; otherwise the annotation becomes a
    /// one-element selection and is its own primary.
    /// </summary>
    public EditorAnnotationSelectionViewState CreateSelectionState(AnnotationElement? annotation, AnnotationTool selectedTool)
    {
        return annotation is null
            ? CreateSelectionState(Array.Empty<AnnotationElement>(), null, selectedTool)
            : CreateSelectionState([annotation], annotation, selectedTool);
    }

    /// <summary>
    /// Produces one of three shapes. Nothing selected gives an all-zero frame, no handles and an
    /// empty draft. Two or more selected get a group frame with no handles and no text editing,
    /// even when every member is a text annotation.
    /// </summary>
    public EditorAnnotationSelectionViewState CreateSelectionState(
        IReadOnlyList<AnnotationElement> selectedAnnotations,
        AnnotationElement? primaryAnnotation,
        AnnotationTool selectedTool)
    {
        ArgumentNullException.ThrowIfNull(selectedAnnotations);

        if (selectedAnnotations.Count == 0)
        {
            return new EditorAnnotationSelectionViewState(
                SelectedAnnotation: null,
                SelectedAnnotations: Array.Empty<AnnotationElement>(),
                SelectedAnnotationCount: 0,
                HasSelectedAnnotation: false,
                SelectionHandles: Array.Empty<AnnotationSelectionHandle>(),
                ShowSelectionHandles: false,
                CanEditAnnotationText: false,
                AnnotationTextDraft: string.Empty,
                SelectionFrameLeft: 0,
                SelectionFrameTop: 0,
                SelectionFrameWidth: 0,
                SelectionFrameHeight: 0,
                SelectionFrameRight: 0,
                SelectionFrameBottom: 0);
        }

        // A single selection gets its own frame and, only under the Select tool, resize handles;
        // any other tool yields no handles, so ShowSelectionHandles is false.
        if (selectedAnnotations.Count == 1)
        {
            var annotation = selectedAnnotations[0];
            var frame = _annotationSelectionService.GetSelectionFrame(annotation);
            var resizeHandles = selectedTool == AnnotationTool.Select
                ? _annotationSelectionService.GetSelectionHandles(annotation)
                : Array.Empty<AnnotationSelectionHandle>();

            return new EditorAnnotationSelectionViewState(
                SelectedAnnotation: annotation,
                SelectedAnnotations: selectedAnnotations,
                SelectedAnnotationCount: 1,
                HasSelectedAnnotation: true,
                SelectionHandles: resizeHandles,
                ShowSelectionHandles: resizeHandles.Count > 0,
                CanEditAnnotationText: SupportsTextEditing(annotation),
                AnnotationTextDraft: GetAnnotationTextCore(annotation),
                SelectionFrameLeft: frame.Left,
                SelectionFrameTop: frame.Top,
                SelectionFrameWidth: frame.Width,
                SelectionFrameHeight: frame.Height,
                SelectionFrameRight: frame.Right,
                SelectionFrameBottom: frame.Bottom);
        }

        // The requested primary is used only if it is in the list; otherwise the last entry wins.
        // For example, selecting A, B, C with primary D, or with no primary, resolves to C.
        var resolvedPrimaryAnnotation = primaryAnnotation is not null && selectedAnnotations.Contains(primaryAnnotation)
            ? primaryAnnotation
            : selectedAnnotations[^1];
        // Uses the list overload, so the frame covers every selected annotation rather than just
        // the primary.
        var groupFrame = _annotationSelectionService.GetSelectionFrame(selectedAnnotations);

        return new EditorAnnotationSelectionViewState(
            SelectedAnnotation: resolvedPrimaryAnnotation,
            SelectedAnnotations: selectedAnnotations,
            SelectedAnnotationCount: selectedAnnotations.Count,
            HasSelectedAnnotation: true,
            SelectionHandles: Array.Empty<AnnotationSelectionHandle>(),
            ShowSelectionHandles: false,
            CanEditAnnotationText: false,
            AnnotationTextDraft: string.Empty,
            SelectionFrameLeft: groupFrame.Left,
            SelectionFrameTop: groupFrame.Top,
            SelectionFrameWidth: groupFrame.Width,
            SelectionFrameHeight: groupFrame.Height,
            SelectionFrameRight: groupFrame.Right,
            SelectionFrameBottom: groupFrame.Bottom);
    }

    /// <summary>
    /// Commits a draft to a callout or text annotation. Unchanged text, unsupported annotations and
    /// a rejected session replace all come back as the same no-change result.
    /// </summary>
    public EditorAnnotationMutationResult ApplyAnnotationTextEdit(
        AnnotationElement? selectedAnnotation,
        string? draftText,
        string defaultText)
    {
        if (!SupportsTextEditing(selectedAnnotation))
        {
            return new EditorAnnotationMutationResult(false, null, Array.Empty<AnnotationElement>(), null);
        }

        // Blank or whitespace-only drafts fall back to defaultText, and other drafts are trimmed,
        // so "  Hi  " is stored as "Hi".
        var updatedText = string.IsNullOrWhiteSpace(draftText) ? defaultText : draftText.Trim();
        var currentText = GetAnnotationTextCore(selectedAnnotation);
        // Ordinal comparison means a change only in letter case still counts as an edit.
        if (string.Equals(updatedText, currentText, StringComparison.Ordinal))
        {
            return new EditorAnnotationMutationResult(false, null, Array.Empty<AnnotationElement>(), null);
        }

        // The new instance copies position, size, style and, for callouts, the variant; only the
        // text differs.
        AnnotationElement? updatedAnnotation = selectedAnnotation switch
        {
            CalloutAnnotation callout => new CalloutAnnotation(callout.Style, callout.Left, callout.Top, callout.Width, callout.Height, updatedText, callout.Variant),
            TextAnnotation text => new TextAnnotation(text.Style, text.Left, text.Top, text.Width, text.Height, updatedText),
            _ => null,
        };

        // If the session rejects the replacement, nothing is reported as changed and the caller
        // should keep the old annotation.
        if (updatedAnnotation is null || !_annotationSessionService.Replace(selectedAnnotation, updatedAnnotation))
        {
            return new EditorAnnotationMutationResult(false, null, Array.Empty<AnnotationElement>(), null);
        }

        return new EditorAnnotationMutationResult(
            true,
            updatedAnnotation,
            [updatedAnnotation],
            new WorkflowStatus("Markup", "Updated the text of the selected annotation."));
    }

    /// <summary>
    /// Live preview while typing. Unlike ApplyAnnotationTextEdit, the draft is used as is, with no
    /// trimming and no default-text fallback. The session is not touched, so the returned instance
    /// is not committed here.
    /// </summary>
    public AnnotationElement? CreateAnnotationTextPreview(AnnotationElement? selectedAnnotation, string? draftText)
    {
        if (!SupportsTextEditing(selectedAnnotation))
        {
            return null;
        }

        // A null draft previews as empty text.
        var updatedText = draftText ?? string.Empty;
        return selectedAnnotation switch
        {
            CalloutAnnotation callout => new CalloutAnnotation(
                callout.Style,
                callout.Left,
                callout.Top,
                callout.Width,
                callout.Height,
                updatedText,
                callout.Variant),
            TextAnnotation text => new TextAnnotation(text.Style, text.Left, text.Top, text.Width, text.Height, updatedText),
            _ => null,
        };
    }

    public bool SupportsAnnotationTextEditing(AnnotationElement? annotation)
    {
        return SupportsTextEditing(annotation);
    }

    public string GetAnnotationText(AnnotationElement? annotation)
    {
        return GetAnnotationTextCore(annotation);
    }

    /// <summary>
    /// A null selection reports no change; otherwise the call delegates with a one-element list.
    /// </summary>
    public EditorAnnotationMutationResult ApplySelectedStyle(
        AnnotationElement? selectedAnnotation,
        AnnotationStyle style)
    {
        return selectedAnnotation is null
            ? new EditorAnnotationMutationResult(false, null, Array.Empty<AnnotationElement>(), null)
            : ApplySelectedStyle([selectedAnnotation], style);
    }

    /// <summary>
    /// Styles are compared by reference, so a distinct style object with equal values is still
    /// applied and replaces the annotation.
    /// </summary>
    public EditorAnnotationMutationResult ApplySelectedStyle(
        IReadOnlyList<AnnotationElement> selectedAnnotations,
        AnnotationStyle style)
    {
        ArgumentNullException.ThrowIfNull(selectedAnnotations);
        ArgumentNullException.ThrowIfNull(style);

        if (selectedAnnotations.Count == 0)
        {
            return new EditorAnnotationMutationResult(false, null, Array.Empty<AnnotationElement>(), null);
        }

        if (selectedAnnotations.Count == 1)
        {
            var selectedAnnotation = selectedAnnotations[0];
            if (ReferenceEquals(selectedAnnotation.Style, style))
            {
                return new EditorAnnotationMutationResult(false, null, Array.Empty<AnnotationElement>(), null);
            }

            // The single-annotation path uses Replace rather than ReplaceRange.
            var styledAnnotation = _annotationSelectionService.ApplyStyle(selectedAnnotation, style);
            if (!_annotationSessionService.Replace(selectedAnnotation, styledAnnotation))
            {
                return new EditorAnnotationMutationResult(false, null, Array.Empty<AnnotationElement>(), null);
            }

            return new EditorAnnotationMutationResult(
                true,
                styledAnnotation,
                [styledAnnotation],
                new WorkflowStatus("Markup", "Updated the style of the selected annotation."));
        }

        // Members already holding this exact style object are left out; if all of them are,
        // nothing changes.
        var replacementCandidates = selectedAnnotations.Where(annotation => !ReferenceEquals(annotation.Style, style)).ToArray();
        if (replacementCandidates.Length == 0)
        {
            return new EditorAnnotationMutationResult(false, null, Array.Empty<AnnotationElement>(), null);
        }

        var replacements = replacementCandidates
            .Select(annotation => (Original: annotation, Updated: _annotationSelectionService.ApplyStyle(annotation, style)))
            .ToArray();

        // All replacements go to the session in one call; if it fails, no change is reported and
        // the caller keeps its selection.
        if (!_annotationSessionService.ReplaceRange(replacements))
        {
            return new EditorAnnotationMutationResult(false, null, Array.Empty<AnnotationElement>(), null);
        }

        // Rebuilds the selection in its original order, swapping in updated instances and keeping
        // skipped ones. With A, B, C where only B changes, the result is A, B', C, and the
        // reported primary is the last entry. ToDictionary throws on a repeated original, so the
        // selection must not list an annotation twice.
        var replacementLookup = replacements.ToDictionary(pair => pair.Original, pair => pair.Updated);
        var updatedSelectedAnnotations = selectedAnnotations
            .Select(annotation => replacementLookup.TryGetValue(annotation, out var updatedAnnotation) ? updatedAnnotation : annotation)
            .ToArray();

        return new EditorAnnotationMutationResult(
            true,
            updatedSelectedAnnotations[^1],
            updatedSelectedAnnotations,
            new WorkflowStatus("Markup", "Updated the style of the selected annotations."));
    }

    /// <summary>
    /// Shows the crosshair only when tools are usable and a drawing tool is chosen; the Select tool
    /// or disabled tools give the arrow.
    /// </summary>
    public EditorAnnotationCursorKind ResolveInputCursor(bool canUseAnnotationTools, AnnotationTool selectedTool)
    {
        return canUseAnnotationTools && selectedTool != AnnotationTool.Select
            ? EditorAnnotationCursorKind.Cross
            : EditorAnnotationCursorKind.Arrow;
    }

    /// <summary>
    /// Returns null for any tool other than Select, meaning this method offers no hover cursor.
    /// Under Select the checks run in priority order: an active drag keeps its cursor, then a
    /// handle on the selected annotation, then a hit on any session annotation. So a handle wins
    /// over the body beneath it.
    /// </summary>
    public EditorAnnotationCursorKind? ResolveHoverCursor(
        AnnotationTool selectedTool,
        bool isSelectionDragActive,
        bool isResizeInteraction,
        AnnotationResizeHandle activeResizeHandle,
        AnnotationElement? selectedAnnotation,
        Point point)
    {
        if (selectedTool != AnnotationTool.Select)
        {
            return null;
        }

        if (isSelectionDragActive)
        {
            return isResizeInteraction
                ? ResolveResizeHandleCursor(activeResizeHandle)
                : EditorAnnotationCursorKind.SizeAll;
        }

        if (selectedAnnotation is not null && _annotationSelectionService.TryGetResizeHandle(selectedAnnotation, point, out var resizeHandle))
        {
            return ResolveResizeHandleCursor(resizeHandle);
        }

        return _annotationSelectionService.HitTest(_annotationSessionService.Annotations, point) is null
            ? EditorAnnotationCursorKind.Arrow
            : EditorAnnotationCursorKind.SizeAll;
    }

    /// <summary>
    /// Diagonal corner handles map to the matching diagonal resize cursors. Start and end points
    /// use SizeAll, and any other handle value falls back to the arrow.
    /// </summary>
    private static EditorAnnotationCursorKind ResolveResizeHandleCursor(AnnotationResizeHandle handle)
    {
        return handle switch
        {
            AnnotationResizeHandle.TopLeft or AnnotationResizeHandle.BottomRight => EditorAnnotationCursorKind.SizeNwse,
            AnnotationResizeHandle.TopRight or AnnotationResizeHandle.BottomLeft => EditorAnnotationCursorKind.SizeNesw,
            AnnotationResizeHandle.StartPoint or AnnotationResizeHandle.EndPoint => EditorAnnotationCursorKind.SizeAll,
            _ => EditorAnnotationCursorKind.Arrow,
        };
    }

    /// <summary>
    /// Only callouts and text annotations carry editable text; this check gates every text path in
    /// this class.
    /// </summary>
    private static bool SupportsTextEditing(AnnotationElement? annotation)
    {
        return annotation is CalloutAnnotation or TextAnnotation;
    }

    /// <summary>
    /// Null and non-text annotations read as empty text, which is also the draft shown when a
    /// single such annotation is selected.
    /// </summary>
    private static string GetAnnotationTextCore(AnnotationElement? annotation)
    {
        return annotation switch
        {
            CalloutAnnotation callout => callout.Text,
            TextAnnotation text => text.Text,
            _ => string.Empty,
        };
    }
}
