/*
 * Carries out the editor's annotation commands: choosing tools, undo and redo, delete, duplicate,
 * select all, arrange, nudge, erase and clear, plus the start and end of a property-slider
 * gesture. The state they share is the multi-selection `_selectedAnnotations`, its primary
 * `_selectedAnnotation`, the `Annotation` view model and `_annotationSessionService`, which owns
 * the annotation list and its history. A typical command cancels any draft, asks the session
 * service to change the list, and rebuilds the selection from the replacement objects it built. It
 * then calls `RefreshState`, reports a `WorkflowStatus` through `_host` and marks the session
 * dirty. `RefreshState` prunes the selection to objects still in the session and rebuilds the
 * summary line and the text of the properties panel.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Dallario.Editor;
using Dallario.Editor.Controls;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario;

internal sealed partial class EditorAnnotationController : IEditorViewportAnnotationInteractionHost, IEditorMotionAnnotationSink
{
    /// <summary>
    /// Starts a slider drag on an annotation property. It drops any magnify preview and selection
    /// preview left from an earlier gesture and opens history coalescing.
    /// `EndAnnotationPropertySliderGesture` must be called to close that coalescing and clear the
    /// flag.
    /// </summary>
    internal void BeginAnnotationPropertySliderGesture()
    {
        _annotationPropertySliderGestureActive = true;
        _magnifyZoomGesturePreviewAnnotation = null;
        Annotation.SelectionPreviewAnnotation = null;
        _annotationSessionService.BeginHistoryCoalescing();
    }

    /// <summary>
    /// Ends a slider drag. It commits the magnify preview only when exactly one annotation is
    /// selected, that annotation and the preview are both `MagnifyAnnotation`, their `SourceBounds`
    /// differ and `Replace` succeeds. Whether or not it commits, it clears all gesture state and
    /// calls `RefreshState`.
    /// </summary>
    internal void EndAnnotationPropertySliderGesture()
    {
        var didCommitMagnifyZoom = false;

        if (_selectedAnnotations.Count == 1 &&
            _selectedAnnotation is MagnifyAnnotation originalMagnifyAnnotation &&
            _magnifyZoomGesturePreviewAnnotation is MagnifyAnnotation previewMagnifyAnnotation &&
            originalMagnifyAnnotation.SourceBounds != previewMagnifyAnnotation.SourceBounds &&
            _annotationSessionService.Replace(originalMagnifyAnnotation, previewMagnifyAnnotation))
        {
            didCommitMagnifyZoom = true;
            // After `Replace` the original object is no longer in the session, so the selection is
            // rebuilt around the preview object. Otherwise `RefreshState` would find no selected
            // object in the session and clear the selection.
            _selectedAnnotations = new[] { previewMagnifyAnnotation };
            _selectedAnnotation = previewMagnifyAnnotation;
            ApplyAnnotationSelectionViewState(
                _annotationInteractionService.CreateSelectionState(
                    _selectedAnnotations,
                    _selectedAnnotation,
                    Annotation.SelectedTool));
        }

        // Gesture state is cleared and coalescing is closed only after the `Replace` above. This
        // keeps the zoom commit inside the same coalesced history as the drag.
        _annotationPropertySliderGestureActive = false;
        _magnifyZoomGesturePreviewAnnotation = null;
        Annotation.SelectionPreviewAnnotation = null;
        _annotationSessionService.EndHistoryCoalescing();

        // The session is marked dirty and a status is reported only when a zoom change was
        // actually committed; a drag that ends on the starting bounds leaves both untouched.
        if (didCommitMagnifyZoom)
        {
            _host.MarkStillSessionDirty();
            _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", "Updated the selected magnify zoom level."));
        }

        RefreshState();
    }

    /// <summary>
    /// Switches the active markup tool. Clicking the tool that is already active turns tools off.
    /// Without a loaded capture the tool is forced to `None`. Fill, Crop, Repair and copy-selection
    /// are refused while a motion session is active.
    /// </summary>
    internal void SelectAnnotationTool(AnnotationTool tool)
    {
        // With no capture loaded, the tool is reset and the buttons are resynced so that no toggle
        // is left pressed.
        if (!_viewModel.CanUseAnnotationTools)
        {
            Annotation.SelectedTool = AnnotationTool.None;
            SyncAnnotationToolButtons();
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Load a capture before using markup tools."));
            return;
        }

        if (tool == AnnotationTool.FloodFill && _host.ActiveMotionSession is not null)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Fill is available for still captures only. Leave motion review before filling a region."));
            return;
        }

        if (tool == AnnotationTool.Crop && _host.ActiveMotionSession is not null)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Crop is available for still captures only. Leave motion review before trimming a still."));
            return;
        }

        if (tool == AnnotationTool.Repair && _host.ActiveMotionSession is not null)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Repair is available for still captures only. Leave motion review before removing a region."));
            return;
        }

        if (tool == AnnotationTool.ImageAreaSelection && _host.ActiveMotionSession is not null)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Copy selection is available for still captures only. Leave motion review before selecting an area to copy."));
            return;
        }

        // Any other tool is allowed during motion review, but playback is stopped so that markup
        // lands on a frame that stays still.
        if (_host.ActiveMotionSession is not null)
        {
            _host.StopMotionPlayback();
        }

        // Toggle rule, for example: Pen is active and Pen is chosen again, so the tool becomes
        // `None`; Pen is active and Arrow is chosen, so the tool becomes Arrow.
        Annotation.SelectedTool = Annotation.SelectedTool == tool ? AnnotationTool.None : tool;
        SyncAnnotationToolButtons();
        ApplyPreferredStyleFamilyForSelectedTool();
        // Any half-drawn draft from the previous tool is canceled before the new tool takes over
        // the viewport.
        CancelDraftAnnotation();

        // Only the Select tool keeps the current selection; switching to any drawing tool drops
        // it.
        if (Annotation.SelectedTool != AnnotationTool.Select)
        {
            ClearSelection();
        }

        UpdateAnnotationInputCursor();
        RefreshState();

        if (Annotation.SelectedTool == AnnotationTool.None)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Annotation tools are off."));
            return;
        }

        var toolLabel = GetAnnotationToolLabel(Annotation.SelectedTool);
        var detail = Annotation.SelectedTool switch
        {
            AnnotationTool.Select => _host.ActiveMotionSession is null
                ? "Click existing markup to select it, drag it to move, or use rectangle handles to resize."
                : "Select markup on the current frame only. Drag to move it or resize rectangles without affecting other frames.",
            AnnotationTool.Pen => _host.ActiveMotionSession is null
                ? "Drag on the image to add markup. Undo or clear stays non-destructive until export."
                : "Drag on the image to add markup to the current frame only. Other motion frames stay unchanged.",
            AnnotationTool.Rectangle => _host.ActiveMotionSession is null
                ? "Drag on the image to add markup. Undo or clear stays non-destructive until export."
                : "Drag on the image to add a frame-scoped rectangle. Other motion frames stay unchanged.",
            AnnotationTool.Arrow => _host.ActiveMotionSession is null
                ? "Drag to add a directional arrow, then keep annotating or export the capture."
                : "Drag to point out a frame-scoped direction or relationship. Other motion frames stay unchanged.",
            AnnotationTool.Crop => "Adjust the crop box directly on the canvas, then apply it as a new still or cancel without changing the session.",
            AnnotationTool.Repair => "Drag to mark a rectangular area, then apply a derived still that repairs the selected region or cancel without changing the session.",
            AnnotationTool.ImageAreaSelection => "Drag to mark a rectangular area, then copy it or cancel without changing the current still.",
            AnnotationTool.Text => _host.ActiveMotionSession is null
                ? "Drag to place a plain text label. The new annotation stays selected so you can refine it immediately in Annotation Properties."
                : "Drag to place a frame-scoped plain text label. The new annotation stays selected so you can refine it immediately in Annotation Properties.",
            AnnotationTool.GlyphStamp => _host.ActiveMotionSession is null
                ? "Drag to place an emoji/glyph stamp, then refine its symbol and appearance in Annotation Properties."
                : "Drag to place a frame-scoped emoji/glyph stamp. The new annotation stays selected so you can refine its variant and appearance immediately in Annotation Properties.",
            AnnotationTool.Callout => _host.ActiveMotionSession is null
                ? "Drag to place a callout box. The new annotation stays selected so you can refine it immediately in Annotation Properties."
                : "Drag to place a frame-scoped callout box. The new annotation stays selected so you can refine it immediately in Annotation Properties.",
            AnnotationTool.Magnify => _host.ActiveMotionSession is null
                ? "Drag to choose a detail region, then place a magnified inset without changing the stored source image."
                : "Magnify is available for still captures only. Leave motion review before placing a magnified inset.",
            AnnotationTool.NumberedStep => _host.ActiveMotionSession is null
                ? "Click or drag to add a numbered step marker for guides or walkthroughs."
                : "Click or drag to add a frame-scoped numbered step marker. Other motion frames stay unchanged.",
            AnnotationTool.Redaction => _host.ActiveMotionSession is null
                ? "Drag to redact sensitive content while keeping the source image untouched until export."
                : "Drag to redact sensitive content on the current motion frame only.",
            AnnotationTool.Spotlight => _host.ActiveMotionSession is null
                ? "Drag to dim the surrounding area while keeping one focus region clear."
                : "Drag to dim the surrounding frame area while keeping one region clear on the current motion frame only.",
            AnnotationTool.FloodFill => "Click a contiguous color region to fill it without changing the stored source capture.",
            AnnotationTool.Eraser => _host.ActiveMotionSession is null
                ? "Click existing markup to erase it. Undo can restore the removed object."
                : "Click existing markup on the current frame to erase it. Other motion frames stay unchanged.",
            _ => "Select a tool to keep editing."
        };

        // Crop, Repair and copy-selection report their own status header. Every other tool reports
        // under "Markup", with wording that names frame markup when a motion session is active.
        _host.ApplyWorkflowStatus(
            Annotation.SelectedTool switch
            {
                AnnotationTool.Crop => new WorkflowStatus("Crop", "Crop mode is active."),
                AnnotationTool.Repair => new WorkflowStatus("Repair", "Repair mode is active."),
                AnnotationTool.ImageAreaSelection => new WorkflowStatus("Copy Select", "Copy selection mode is active."),
                _ => new WorkflowStatus(
                    "Markup",
                    _host.ActiveMotionSession is null
                        ? $"{toolLabel} annotations are active."
                        : $"{toolLabel} frame markup is active.")
            });
    }

    /// <summary>
    /// Turns tools off. When no tool is active it only resyncs the buttons, the cursor and the
    /// state, and it leaves any draft and any selection in place. Otherwise it also cancels the
    /// draft and clears the selection. `reportStatus` decides whether the "tools are off" status is
    /// shown.
    /// </summary>
    internal void ClearSelectedTool(bool reportStatus)
    {
        if (Annotation.SelectedTool == AnnotationTool.None)
        {
            SyncAnnotationToolButtons();
            UpdateAnnotationInputCursor();
            RefreshState();
            if (reportStatus)
            {
                _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Annotation tools are off."));
            }

            return;
        }

        Annotation.SelectedTool = AnnotationTool.None;
        SyncAnnotationToolButtons();
        CancelDraftAnnotation();
        ClearSelection();
        UpdateAnnotationInputCursor();
        RefreshState();
        if (reportStatus)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Annotation tools are off."));
        }
    }

    /// <summary>
    /// The draft and the selection are cleared before undo. This means no selection can point at an
    /// object that undo removes or replaces. The session is marked dirty only when `UndoLast`
    /// reports that a step was reverted.
    /// </summary>
    internal void UndoLastAnnotation()
    {
        CancelDraftAnnotation();
        ClearSelection();

        if (!_annotationSessionService.UndoLast())
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "There is no annotation step to undo."));
            return;
        }

        _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", "Reverted the most recent annotation change."));
        _host.MarkStillSessionDirty();
    }

    /// <summary>
    /// Mirrors `UndoLastAnnotation`. The session becomes dirty only when `RedoLast` reapplies a
    /// step.
    /// </summary>
    internal void RedoLastAnnotation()
    {
        CancelDraftAnnotation();
        ClearSelection();

        if (!_annotationSessionService.RedoLast())
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "There is no annotation step to redo."));
            return;
        }

        _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", "Reapplied the last undone annotation change."));
        _host.MarkStillSessionDirty();
    }

    /// <summary>
    /// Removes every selected annotation in one `RemoveRange` call. An empty selection and a failed
    /// removal both report the same "select first" status.
    /// </summary>
    internal void DeleteSelectedAnnotation()
    {
        CancelDraftAnnotation();

        if (_selectedAnnotations.Count == 0)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Select an annotation object before deleting it."));
            return;
        }

        // The count is captured before `ClearSelection`, which runs after the removal, so the
        // message can still tell one object from several.
        var deletedCount = _selectedAnnotations.Count;
        if (!_annotationSessionService.RemoveRange(_selectedAnnotations))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Select an annotation object before deleting it."));
            return;
        }

        ClearSelection();
        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Markup",
            deletedCount == 1
                ? _host.ActiveMotionSession is null
                    ? "Deleted the selected annotation object."
                    : "Deleted the selected markup object from the current motion frame."
                : _host.ActiveMotionSession is null
                    ? "Deleted the selected annotation objects."
                    : "Deleted the selected markup objects from the current motion frame."));
        _host.MarkStillSessionDirty();
    }

    /// <summary>
    /// Adds copies of every selected annotation and selects the copies, with the last copy as
    /// primary. Numbered-step markers get fresh consecutive step values instead of repeating their
    /// source values.
    /// </summary>
    internal void DuplicateSelectedAnnotation()
    {
        CancelDraftAnnotation();

        if (_selectedAnnotations.Count == 0)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Select an annotation object before duplicating it."));
            return;
        }

        // Takes a snapshot of the selection, so the loop and the later selection change don't
        // depend on the live list.
        var selectedAnnotations = _selectedAnnotations.ToArray();
        var nextStepValue = GetNextNumberedStepValue();
        var duplicatedAnnotations = new AnnotationElement[selectedAnnotations.Length];
        for (var index = 0; index < selectedAnnotations.Length; index++)
        {
            var selectedAnnotation = selectedAnnotations[index];
            // Example: the selection is [step, rectangle, step] and `GetNextNumberedStepValue`
            // returns 4. The duplicates then get 4, null and 5, because the counter advances only
            // for step markers.
            int? duplicatedStepValue = selectedAnnotation is NumberedStepAnnotation
                ? nextStepValue++
                : null;

            duplicatedAnnotations[index] = CreateDuplicateAnnotation(selectedAnnotation, duplicatedStepValue);
        }

        _annotationSessionService.AddRange(duplicatedAnnotations);
        SetSelectedAnnotations(duplicatedAnnotations, duplicatedAnnotations[^1]);
        RefreshState();
        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Markup",
            duplicatedAnnotations.Length == 1
                ? _host.ActiveMotionSession is null
                    ? "Duplicated the selected annotation object."
                    : "Duplicated the selected markup object on the current motion frame."
                : _host.ActiveMotionSession is null
                    ? "Duplicated the selected annotation objects."
                    : "Duplicated the selected markup objects on the current motion frame."));
        _host.MarkStillSessionDirty();
    }

    /// <summary>
    /// Selects every annotation in the session. The primary becomes the last object in the
    /// session's list. No status goes dirty, because nothing in the annotation list changes.
    /// </summary>
    internal void SelectAllAnnotations()
    {
        CancelDraftAnnotation();

        if (!_annotationSessionService.HasAnnotations)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus(
                "Ready",
                _host.ActiveMotionSession is null
                    ? "Add markup before selecting all annotation objects."
                    : "Add markup to the current motion frame before selecting it all."));
            return;
        }

        var allAnnotations = _annotationSessionService.Annotations.ToArray();
        SetSelectedAnnotations(allAnnotations, allAnnotations[^1]);

        RefreshState();
        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Markup",
            _host.ActiveMotionSession is null
                ? $"Selected all {allAnnotations.Length} annotation object{(allAnnotations.Length == 1 ? string.Empty : "s")}."
                : $"Selected all {allAnnotations.Length} markup object{(allAnnotations.Length == 1 ? string.Empty : "s")} on the current motion frame."));
    }

    /// <summary>
    /// Aligns, distributes or reorders the selection as an atomic `ReplaceRange`. If too few
    /// selected objects apply to the operation, the command stops with a requirement message. If
    /// `BuildArrangedSelection` returns null, the result matches the current layout and a no-op
    /// message is shown.
    /// </summary>
    internal void ArrangeSelectedAnnotations(EditorSelectionArrangeOperation operation)
    {
        CancelDraftAnnotation();

        var requiredSelectionCount = GetRequiredSelectionCount(operation);
        if (GetApplicableArrangeSelectionCount(operation, _selectedAnnotations) < requiredSelectionCount)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", BuildSelectionRequirementMessage(operation, requiredSelectionCount)));
            return;
        }

        var selectedAnnotations = _selectedAnnotations.ToArray();
        var arrangedAnnotations = BuildArrangedSelection(selectedAnnotations, operation);
        if (arrangedAnnotations is null)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", BuildNoOpArrangeMessage(operation)));
            return;
        }

        // `arrangedAnnotations` is index-aligned with `selectedAnnotations`, so each pair replaces
        // an original with its arranged counterpart. A failed replace is reported like an unmet
        // selection requirement.
        if (!_annotationSessionService.ReplaceRange(
                selectedAnnotations.Select((existing, index) => (existing, arrangedAnnotations[index]))))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", BuildSelectionRequirementMessage(operation, requiredSelectionCount)));
            return;
        }

        // The primary is carried across by position, for example: the primary was
        // `selectedAnnotations[1]`, so it becomes `arrangedAnnotations[1]`. If there was no
        // primary, the last arranged object is used.
        var selectedAnnotationIndex = _selectedAnnotation is null
            ? -1
            : Array.FindIndex(selectedAnnotations, annotation => ReferenceEquals(annotation, _selectedAnnotation));

        var arrangedSelectedAnnotation = selectedAnnotationIndex >= 0
            ? arrangedAnnotations[selectedAnnotationIndex]
            : arrangedAnnotations[^1];

        SetSelectedAnnotations(arrangedAnnotations, arrangedSelectedAnnotation);

        RefreshState();
        _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", BuildArrangeSuccessMessage(operation)));
        _host.MarkStillSessionDirty();
    }

    /// <summary>
    /// Moves every selected annotation by `delta` through `Translate` and commits them with one
    /// `ReplaceRange`. The primary is remapped by index in the same way as in
    /// `ArrangeSelectedAnnotations`.
    /// </summary>
    internal void NudgeSelectedAnnotations(Vector delta)
    {
        CancelDraftAnnotation();

        if (_selectedAnnotations.Count == 0)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Select an annotation object before nudging it."));
            return;
        }

        // A translation that is not meaningful returns silently: no status, no history entry and
        // no dirty flag.
        if (!IsMeaningfulTranslation(delta))
        {
            return;
        }

        var selectedAnnotations = _selectedAnnotations.ToArray();
        var nudgedAnnotations = new AnnotationElement[selectedAnnotations.Length];
        for (var index = 0; index < selectedAnnotations.Length; index++)
        {
            nudgedAnnotations[index] = _annotationSelectionService.Translate(selectedAnnotations[index], delta);
        }

        if (!_annotationSessionService.ReplaceRange(
                selectedAnnotations.Select((existing, index) => (existing, nudgedAnnotations[index]))))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Select an annotation object before nudging it."));
            return;
        }

        var selectedAnnotationIndex = _selectedAnnotation is null
            ? -1
            : Array.FindIndex(selectedAnnotations, annotation => ReferenceEquals(annotation, _selectedAnnotation));

        var nudgedSelectedAnnotation = selectedAnnotationIndex >= 0
            ? nudgedAnnotations[selectedAnnotationIndex]
            : nudgedAnnotations[^1];

        SetSelectedAnnotations(nudgedAnnotations, nudgedSelectedAnnotation);

        RefreshState();
        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Markup",
            BuildNudgeSuccessMessage(nudgedAnnotations.Length)));
        _host.MarkStillSessionDirty();
    }

    /// <summary>
    /// Removes the single annotation that `HitTest` finds at `point` from the session's
    /// annotations. A miss and a failed removal both report that nothing is under the eraser.
    /// </summary>
    internal void EraseAnnotationAt(Point point)
    {
        CancelDraftAnnotation();

        var hitAnnotation = _annotationSelectionService.HitTest(_annotationSessionService.Annotations, point);
        if (hitAnnotation is null || !_annotationSessionService.Remove(hitAnnotation))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus(
                "Ready",
                _host.ActiveMotionSession is null
                    ? "No annotation object is under the eraser."
                    : "No markup object is under the eraser on the current motion frame."));
            return;
        }

        // The erased object is dropped from the selection if it was selected. The remaining
        // objects stay selected, but the primary becomes the last survivor. For example, selection
        // [A, B, C] with primary A and erasing C gives [A, B] with primary B.
        if (_selectedAnnotations.Count > 0 && _selectedAnnotations.Any(annotation => ReferenceEquals(annotation, hitAnnotation)))
        {
            var remainingSelection = _selectedAnnotations
                .Where(annotation => !ReferenceEquals(annotation, hitAnnotation))
                .ToArray();

            if (remainingSelection.Length == 0)
            {
                ClearSelection();
            }
            else
            {
                SetSelectedAnnotations(remainingSelection, remainingSelection[^1]);
            }
        }

        RefreshState();
        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Markup",
            _host.ActiveMotionSession is null
                ? "Erased the annotation object under the eraser."
                : "Erased the markup object under the eraser from the current motion frame."));
        _host.MarkStillSessionDirty();
    }

    /// <summary>
    /// Empties the annotation layer through the session service and marks the session dirty. This
    /// happens even when there was nothing to clear.
    /// </summary>
    internal void ClearAnnotations()
    {
        CancelDraftAnnotation();
        ClearSelection();
        _annotationSessionService.Clear();

        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Markup",
            _host.ActiveMotionSession is null
                ? "Cleared the annotation layer for the current capture."
                : "Cleared markup from the current motion frame."));
        _host.MarkStillSessionDirty();
    }

    /// <summary>
    /// Delegates to the viewport shell, which cancels the active annotation interaction. Most
    /// commands here call this first, so a draft in progress never survives a list change.
    /// </summary>
    internal void CancelDraftAnnotation()
    {
        _viewportShell.CancelAnnotationInteraction();
    }

    /// <summary>
    /// Returns false and reports nothing when no draft exists and the viewport does not hold
    /// pointer capture. Otherwise it cancels, reports a status and returns true.
    /// </summary>
    internal bool CancelActiveDraftAnnotation()
    {
        if (Annotation.DraftAnnotation is null &&
            !_viewportShell.IsAnnotationPointerCaptured)
        {
            return false;
        }

        CancelDraftAnnotation();
        _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "Canceled the current annotation draft."));
        return true;
    }

    /// <summary>
    /// Explicit interface implementation that forwards the viewport host's request to the internal
    /// method.
    /// </summary>
    bool IEditorViewportAnnotationInteractionHost.CancelActiveDraftAnnotation() => CancelActiveDraftAnnotation();

    /// <summary>
    /// Brings the selection and the view model back in line with the session after any change. It
    /// keeps only the selected objects that the session still contains. It rebuilds the selection
    /// only when some were dropped or the primary is gone. It then refreshes the undo and redo
    /// flags, the presentation text and the summary line.
    /// </summary>
    internal void RefreshState()
    {
        var refreshedSelection = _selectedAnnotations
            .Where(annotation => _annotationSessionService.Annotations.Contains(annotation))
            .ToArray();

        if (refreshedSelection.Length != _selectedAnnotations.Count ||
            (_selectedAnnotation is not null &&
             !refreshedSelection.Any(annotation => ReferenceEquals(annotation, _selectedAnnotation))))
        {
            // If the primary survived it stays primary; otherwise the last surviving object takes
            // over. If none survived, the selection is cleared.
            if (refreshedSelection.Length == 0)
            {
                ClearSelection();
            }
            else
            {
                var primaryAnnotation = _selectedAnnotation is not null &&
                                        refreshedSelection.Any(annotation => ReferenceEquals(annotation, _selectedAnnotation))
                    ? _selectedAnnotation
                    : refreshedSelection[^1];
                SetSelectedAnnotations(refreshedSelection, primaryAnnotation);
            }
        }

        Annotation.HasAnnotations = _annotationSessionService.HasAnnotations;
        Annotation.CanUndoAnnotations = _annotationSessionService.CanUndo;
        Annotation.CanRedoAnnotations = _annotationSessionService.CanRedo;
        RefreshAnnotationVariantPresentation();
        RefreshStyleReuseActions();
        UpdateAnnotationPropertiesPresentation();

        // Count label examples: 0 gives "none", 1 gives "1 item" and 3 gives "3 items".
        var annotationCountLabel = _annotationSessionService.Count == 0
            ? "none"
            : $"{_annotationSessionService.Count} item{(_annotationSessionService.Count == 1 ? string.Empty : "s")}";
        var toolLabel = Annotation.SelectedTool == AnnotationTool.None
            ? "Off"
            : GetAnnotationToolLabel(Annotation.SelectedTool);
        var styleFamilyLabel = Annotation.SelectedStyleFamily?.Label ?? "General";
        var styleLabel = Annotation.SelectedStyle?.Label ?? "No style";
        var selectionLabel = _selectedAnnotations.Count switch
        {
            0 => "none selected",
            1 => "1 selected",
            var selectedCount => $"{selectedCount} selected"
        };

        // In motion review the frame is shown 1-based and the frame count is clamped to at least
        // 1. For example, index 0 with a `FrameCount` of 0 reads "frame 1/1".
        Annotation.Summary = _host.ActiveMotionSession is null
            ? $"Annotations: {annotationCountLabel} · Tool: {toolLabel} · Selected: {selectionLabel} · Family: {styleFamilyLabel} · Style: {styleLabel}"
            : $"Frame markup: {annotationCountLabel} on frame {_host.ActiveMotionFrameIndex + 1}/{System.Math.Max(1, _host.ActiveMotionSession.FrameCount)} · Tool: {toolLabel} · Selected: {selectionLabel} · Family: {styleFamilyLabel} · Style: {styleLabel}";
        _host.RefreshMotionMarkupState();
    }

    /// <summary>
    /// Opens the properties popup for a non-empty selection unless the user dismissed it for this
    /// same selection. Once the selection differs from `previousSelection`, the remembered
    /// dismissal is reset, so a new selection opens the popup again.
    /// </summary>
    private void SyncAnnotationPropertiesPopupForSelection(IReadOnlyList<AnnotationElement> previousSelection)
    {
        if (!AreEquivalentSelections(previousSelection, _selectedAnnotations))
        {
            _annotationPropertiesPopupDismissedSelection = Array.Empty<AnnotationElement>();
        }

        if (_selectedAnnotations.Count == 0)
        {
            return;
        }

        if (AreEquivalentSelections(_annotationPropertiesPopupDismissedSelection, _selectedAnnotations))
        {
            return;
        }

        if (!_commandBarControl.IsAnnotationPropertiesPopupOpen)
        {
            _commandBarControl.OpenAnnotationPropertiesPopup();
        }
    }

    /// <summary>
    /// Closes the popup programmatically. `_suppressAnnotationPropertiesPopupDismissTracking` is
    /// true only while `CloseAnnotationPropertiesPopup` runs, and the `finally` restores it even if
    /// closing throws.
    /// </summary>
    private void CloseAnnotationPropertiesPopupWithoutDismissTracking()
    {
        if (!_commandBarControl.IsAnnotationPropertiesPopupOpen)
        {
            return;
        }

        _suppressAnnotationPropertiesPopupDismissTracking = true;
        try
        {
            _commandBarControl.CloseAnnotationPropertiesPopup();
        }
        finally
        {
            _suppressAnnotationPropertiesPopupDismissTracking = false;
        }
    }

    /// <summary>
    /// Recomputes every label, hint and empty-state flag of the properties panel from the current
    /// selection and tool. It then syncs the editable sections: appearance, motion duration,
    /// redaction block size, magnify zoom and style presets.
    /// </summary>
    private void UpdateAnnotationPropertiesPresentation()
    {
        Annotation.AnnotationPropertiesTitle = BuildAnnotationPropertiesTitle();
        Annotation.AnnotationPropertiesDescription = BuildAnnotationPropertiesDescription();
        Annotation.ShowAnnotationPropertiesEmptyState = _selectedAnnotations.Count == 0;
        Annotation.AnnotationPropertiesEmptyStateHint = BuildAnnotationPropertiesEmptyStateHint();
        Annotation.AnnotationContextHelpTitle = BuildAnnotationContextHelpTitle();
        Annotation.AnnotationContextHelpSummary = BuildAnnotationContextHelpSummary();
        Annotation.AnnotationContextHelpActionHint = BuildAnnotationContextHelpActionHint();
        Annotation.AnnotationContextHelpFutureHint = BuildAnnotationContextHelpFutureHint();
        Annotation.AnnotationAppearanceEditingHint = BuildAnnotationAppearanceEditingHint();
        Annotation.AnnotationAppearanceStrokeColorLabel = BuildAnnotationAppearanceStrokeColorLabel();
        Annotation.AnnotationAppearanceStrokeThicknessLabel = BuildAnnotationAppearanceStrokeThicknessLabel();
        Annotation.AnnotationAppearanceStrokeOpacityLabel = BuildAnnotationAppearanceStrokeOpacityLabel();
        Annotation.AnnotationAppearanceFillToggleLabel = BuildAnnotationAppearanceFillToggleLabel();
        Annotation.AnnotationAppearanceFillColorLabel = BuildAnnotationAppearanceFillColorLabel();
        Annotation.AnnotationAppearanceFillOpacityLabel = BuildAnnotationAppearanceFillOpacityLabel();
        Annotation.AnnotationTextEditingHint = BuildAnnotationTextEditingHint();
        Annotation.MotionAnnotationDurationHint = BuildMotionAnnotationDurationHint();
        Annotation.RedactionPixelBlockSizeLabel = BuildRedactionPixelBlockSizeLabel();
        Annotation.RedactionPixelBlockSizeHint = BuildRedactionPixelBlockSizeHint();
        Annotation.MagnifyZoomLabel = "Zoom";
        Annotation.MagnifyZoomHint = BuildMagnifyZoomHint();
        Annotation.AnnotationSelectionActionsDescription = BuildAnnotationSelectionActionsDescription();
        SyncAnnotationAppearanceEditingState();
        SyncMotionAnnotationDurationEditingState();
        SyncRedactionPixelBlockSizeEditingState();
        SyncMagnifyZoomEditingState();
        SyncAnnotationStylePresetSectionState();
    }

    /// <summary>
    /// The panel title is fixed and does not depend on the selection.
    /// </summary>
    private string BuildAnnotationPropertiesTitle() => "Annotation Properties";

}
