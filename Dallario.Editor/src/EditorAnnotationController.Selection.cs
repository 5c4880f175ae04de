/*
 * Edits the annotations in the current selection: it swaps glyph stamp variants, changes redaction
 * pixel block size, aligns, distributes, resizes and reorders annotations, and duplicates them
 * with offsets that respect the capture surface. Edits never mutate an annotation. They build new
 * instances and hand original/updated pairs to the session service. Only after the service accepts
 * does the code remap the selection by reference, refresh state, mark the still session dirty and
 * post a workflow status. Arrange builders return null when nothing would move, so null stands for
 * a no-op. The status text builders change their wording depending on whether a motion session is
 * active.
 */
using System.Windows;

namespace Dallario;

internal sealed partial class EditorAnnotationController
{
    /// <summary>
    /// Replaces each selected glyph stamp whose key (compared ignoring case) or glyph (compared
    /// ordinally) differs from the definition. The new instance carries the definition's key and
    /// glyph but keeps the old style, bounds and font family. Other annotation types and glyphs
    /// that already match are left untouched.
    /// </summary>
    private void ApplyGlyphStampVariantToSelection(Models.GlyphStampDefinition definition)
    {
        var selectedGlyphs = _selectedAnnotations
            .OfType<Models.GlyphStampAnnotation>()
            .Where(glyph => !string.Equals(glyph.GlyphKey, definition.Key, StringComparison.OrdinalIgnoreCase) ||
                            !string.Equals(glyph.Glyph, definition.Glyph, StringComparison.Ordinal))
            .ToArray();
        // When nothing differs there is nothing to replace, so the session, selection, dirty flag
        // and status are all left as they are.
        if (selectedGlyphs.Length == 0)
        {
            return;
        }

        // Each pair keeps the original reference so the session can locate the element to swap and
        // so the selection can be remapped afterwards.
        var updatedGlyphs = selectedGlyphs.Select(glyph => (
            Original: (Models.AnnotationElement)glyph,
            Updated: (Models.AnnotationElement)new Models.GlyphStampAnnotation(
                glyph.Style,
                glyph.Left,
                glyph.Top,
                glyph.Width,
                glyph.Height,
                definition.Key,
                definition.Glyph,
                glyph.FontFamilyName))).ToArray();
        // If the session service rejects the replacement, the method returns before changing the
        // selection or marking anything dirty, so the new instances never become selected.
        if (!_annotationSessionService.ReplaceRange(updatedGlyphs))
        {
            return;
        }

        // Reference equality matches the exact instances held in the selection, whatever Equals
        // override the annotation types may have.
        var replacementMap = new Dictionary<Models.AnnotationElement, Models.AnnotationElement>(ReferenceEqualityComparer.Instance);
        foreach (var updatedGlyph in updatedGlyphs)
        {
            replacementMap[updatedGlyph.Original] = updatedGlyph.Updated;
        }

        // Selection order is preserved: replaced entries are swapped in place, and entries of
        // other types or already-matching glyphs pass through unchanged.
        var updatedSelection = _selectedAnnotations
            .Select(annotation => replacementMap.TryGetValue(annotation, out var replacement) ? replacement : annotation)
            .ToArray();
        // The primary selection follows its replacement only if it was one of the updated glyphs;
        // otherwise it keeps its old value, including null.
        var updatedPrimarySelection = _selectedAnnotation is not null &&
                                      replacementMap.TryGetValue(_selectedAnnotation, out var replacementPrimary)
            ? replacementPrimary
            : _selectedAnnotation;

        // The selection is rebuilt before the refresh, so the refresh works with the replacement
        // instances rather than the originals.
        SetSelectedAnnotations(updatedSelection, updatedPrimarySelection);
        RefreshState();
        _host.MarkStillSessionDirty();
        // Singular or plural is chosen from the size of the whole selection, not from the number
        // of changed glyphs. For example, two selected items with only one glyph updated gives the
        // plural text.
        _host.ApplyWorkflowStatus(new Models.WorkflowStatus(
            "Markup",
            updatedSelection.Length == 1
                ? "Updated the selected glyph stamp."
                : "Updated the selected glyph stamps."));
    }

    /// <summary>
    /// Block sizes below 2 are clamped, so 0 or 1 become 2 while 8 stays 8. Redactions already at
    /// the clamped size are skipped.
    /// </summary>
    private void ApplyRedactionPixelBlockSizeToSelection(int pixelBlockSize)
    {
        var normalizedPixelBlockSize = Math.Max(2, pixelBlockSize);
        var selectedRedactions = _selectedAnnotations
            .OfType<Models.RedactionAnnotation>()
            .Where(redaction => redaction.PixelBlockSize != normalizedPixelBlockSize)
            .ToArray();
        // With no redaction needing a change, the method returns without touching the session or
        // the status.
        if (selectedRedactions.Length == 0)
        {
            return;
        }

        // Only the block size changes; style and bounds are copied from the original redaction.
        var updatedRedactions = selectedRedactions.Select(redaction => (
            Original: (Models.AnnotationElement)redaction,
            Updated: (Models.AnnotationElement)new Models.RedactionAnnotation(
                redaction.Style,
                redaction.Left,
                redaction.Top,
                redaction.Width,
                redaction.Height,
                normalizedPixelBlockSize))).ToArray();
        // A rejected replacement leaves the selection and dirty flag untouched.
        if (!_annotationSessionService.ReplaceRange(updatedRedactions))
        {
            return;
        }

        // As in the glyph path, the map is keyed by reference so the exact selected instances are
        // found.
        var replacementMap = new Dictionary<Models.AnnotationElement, Models.AnnotationElement>(ReferenceEqualityComparer.Instance);
        foreach (var updatedRedaction in updatedRedactions)
        {
            replacementMap[updatedRedaction.Original] = updatedRedaction.Updated;
        }

        // Entries that are not updated redactions keep their place and identity in the new
        // selection.
        var updatedSelection = _selectedAnnotations
            .Select(annotation => replacementMap.TryGetValue(annotation, out var replacement) ? replacement : annotation)
            .ToArray();
        // The primary selection is remapped only when it was one of the replaced redactions.
        var updatedPrimarySelection = _selectedAnnotation is not null &&
                                      replacementMap.TryGetValue(_selectedAnnotation, out var replacementPrimary)
            ? replacementPrimary
            : _selectedAnnotation;

        SetSelectedAnnotations(updatedSelection, updatedPrimarySelection);
        RefreshState();
        _host.MarkStillSessionDirty();
        // The status is posted last, after the selection, refresh and dirty flag are updated.
        _host.ApplyWorkflowStatus(new Models.WorkflowStatus(
            "Markup",
            updatedSelection.Length == 1
                ? "Updated the selected redaction pixelation strength."
                : "Updated the selected redaction pixelation strength."));
    }

    /// <summary>
    /// Returns the first option whose key matches ignoring case, or null when none matches,
    /// including when the list is empty.
    /// </summary>
    private static Models.AnnotationVariantOption? ResolveAnnotationVariantOption(
        IReadOnlyList<Models.AnnotationVariantOption> options,
        string key)
    {
        return options.FirstOrDefault(option => string.Equals(option.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// This always returns true: "pointer-flag" (ignoring case) maps to PointerFlag, and any other
    /// key, empty text included, maps to Box.
    /// </summary>
    private static bool TryResolveCalloutVariant(string key, out Models.CalloutVariant variant)
    {
        variant = string.Equals(key, "pointer-flag", StringComparison.OrdinalIgnoreCase)
            ? Models.CalloutVariant.PointerFlag
            : Models.CalloutVariant.Box;
        return true;
    }

    /// <summary>
    /// Like the callout resolver, this always succeeds: "letter" in any case gives Letter, and
    /// every other key gives Number.
    /// </summary>
    private static bool TryResolveStepVariant(string key, out Models.StepMarkerVariant variant)
    {
        variant = string.Equals(key, "letter", StringComparison.OrdinalIgnoreCase)
            ? Models.StepMarkerVariant.Letter
            : Models.StepMarkerVariant.Number;
        return true;
    }

    /// <summary>
    /// Copies a precomputed selection view state into the Annotation view model. Selection and
    /// frame properties are set first; the text-editing flag and the sync of the text editing state
    /// come last.
    /// </summary>
    private void ApplyAnnotationSelectionViewState(EditorAnnotationSelectionViewState state)
    {
        Annotation.SelectedAnnotation = state.SelectedAnnotation;
        Annotation.SelectedAnnotations = state.SelectedAnnotations;
        Annotation.HasSelectedAnnotation = state.HasSelectedAnnotation;
        ApplyAnnotationSelectionFrameState(state);
        Annotation.CanEditAnnotationText = state.CanEditAnnotationText;
        SyncAnnotationTextEditingState(state);
    }

    /// <summary>
    /// Right and Bottom are copied as supplied by the state rather than computed from left, top,
    /// width and height here.
    /// </summary>
    private void ApplyAnnotationSelectionFrameState(EditorAnnotationSelectionViewState state)
    {
        Annotation.SelectionHandles = state.SelectionHandles;
        Annotation.ShowSelectionHandles = state.ShowSelectionHandles;
        Annotation.SelectionFrameLeft = state.SelectionFrameLeft;
        Annotation.SelectionFrameTop = state.SelectionFrameTop;
        Annotation.SelectionFrameWidth = state.SelectionFrameWidth;
        Annotation.SelectionFrameHeight = state.SelectionFrameHeight;
        Annotation.SelectionFrameRight = state.SelectionFrameRight;
        Annotation.SelectionFrameBottom = state.SelectionFrameBottom;
    }

    /// <summary>
    /// The offset is chosen from the annotation's frame and the capture surface size. The optional
    /// step number is passed through to the service unchanged.
    /// </summary>
    private Models.AnnotationElement CreateDuplicateAnnotation(
        Models.AnnotationElement annotation,
        int? numberedStepNumber = null)
    {
        var duplicateOffset = ResolveDuplicateOffset(annotation);
        return _annotationSelectionService.Duplicate(annotation, duplicateOffset, numberedStepNumber);
    }

    /// <summary>
    /// Passes a zero offset (the default Vector) and no step number, so the clone sits exactly
    /// where the original is.
    /// </summary>
    private Models.AnnotationElement CloneAnnotation(Models.AnnotationElement annotation)
    {
        return _annotationSelectionService.Duplicate(annotation, default, null);
    }

    /// <summary>
    /// Returns an array parallel to the selection, index for index, or null when nothing would
    /// change or the operation is not handled. Frames are computed once and indexed alongside the
    /// annotations.
    /// </summary>
    private Models.AnnotationElement[]? BuildArrangedSelection(
        IReadOnlyList<Models.AnnotationElement> selectedAnnotations,
        EditorSelectionArrangeOperation operation)
    {
        var selectionFrames = selectedAnnotations
            .Select(_annotationSelectionService.GetSelectionFrame)
            .ToArray();

        // Each align arm computes a per-frame delta along one axis. For example, AlignLeft with
        // lefts of 10 and 40 moves the second frame by -30 and the first by 0.
        return operation switch
        {
            EditorSelectionArrangeOperation.AlignLeft => BuildAlignedSelection(
                selectedAnnotations,
                selectionFrames,
                frame => new Vector(selectionFrames.Min(selectionFrame => selectionFrame.Left) - frame.Left, 0)),
            EditorSelectionArrangeOperation.AlignCenter => BuildAlignedSelection(
                selectedAnnotations,
                selectionFrames,
                frame =>
                {
                    // The combined frame is recomputed inside the delta function for each
                    // annotation. Example: combined left 10 and width 100 give a center of 60, so
                    // a frame at left 20 with width 20 (center 30) moves by +30.
                    var combinedFrame = _annotationSelectionService.GetSelectionFrame(selectedAnnotations);
                    var centerX = combinedFrame.Left + combinedFrame.Width / 2;
                    return new Vector(centerX - GetFrameCenterX(frame), 0);
                }),
            EditorSelectionArrangeOperation.AlignRight => BuildAlignedSelection(
                selectedAnnotations,
                selectionFrames,
                frame => new Vector(selectionFrames.Max(selectionFrame => selectionFrame.Right) - frame.Right, 0)),
            EditorSelectionArrangeOperation.AlignTop => BuildAlignedSelection(
                selectedAnnotations,
                selectionFrames,
                frame => new Vector(0, selectionFrames.Min(selectionFrame => selectionFrame.Top) - frame.Top)),
            EditorSelectionArrangeOperation.AlignMiddle => BuildAlignedSelection(
                selectedAnnotations,
                selectionFrames,
                frame =>
                {
                    // Vertical counterpart of center alignment: combined top 0 and height 80 give
                    // a middle of 40, so a frame centered at 50 moves by -10.
                    var combinedFrame = _annotationSelectionService.GetSelectionFrame(selectedAnnotations);
                    var centerY = combinedFrame.Top + combinedFrame.Height / 2;
                    return new Vector(0, centerY - GetFrameCenterY(frame));
                }),
            EditorSelectionArrangeOperation.AlignBottom => BuildAlignedSelection(
                selectedAnnotations,
                selectionFrames,
                frame => new Vector(0, selectionFrames.Max(selectionFrame => selectionFrame.Bottom) - frame.Bottom)),
            EditorSelectionArrangeOperation.DistributeHorizontal => BuildDistributedSelection(
                selectedAnnotations,
                selectionFrames,
                isHorizontal: true),
            EditorSelectionArrangeOperation.DistributeVertical => BuildDistributedSelection(
                selectedAnnotations,
                selectionFrames,
                isHorizontal: false),
            EditorSelectionArrangeOperation.SameWidth => BuildSizeNormalizedSelection(
                selectedAnnotations,
                targetWidth: GetPrimarySelectionFrame(selectedAnnotations).Width),
            EditorSelectionArrangeOperation.SameHeight => BuildSizeNormalizedSelection(
                selectedAnnotations,
                targetHeight: GetPrimarySelectionFrame(selectedAnnotations).Height),
            EditorSelectionArrangeOperation.SameSize => BuildSizeNormalizedSelection(
                selectedAnnotations,
                targetWidth: GetPrimarySelectionFrame(selectedAnnotations).Width,
                targetHeight: GetPrimarySelectionFrame(selectedAnnotations).Height),
            _ => null
        };
    }

    /// <summary>
    /// Translates each annotation by its resolved delta. Deltas below the 0.001 tolerance on both
    /// axes keep the original instance. Returns null when no annotation moved.
    /// </summary>
    private Models.AnnotationElement[]? BuildAlignedSelection(
        IReadOnlyList<Models.AnnotationElement> selectedAnnotations,
        IReadOnlyList<Rect> selectionFrames,
        Func<Rect, Vector> resolveDelta)
    {
        var updated = new Models.AnnotationElement[selectedAnnotations.Count];
        var changed = false;

        for (var index = 0; index < selectedAnnotations.Count; index++)
        {
            var annotation = selectedAnnotations[index];
            var delta = resolveDelta(selectionFrames[index]);

            if (!IsMeaningfulTranslation(delta))
            {
                updated[index] = annotation;
                continue;
            }

            updated[index] = _annotationSelectionService.Translate(annotation, delta);
            changed = true;
        }

        return changed ? updated : null;
    }

    /// <summary>
    /// Sorts by frame center along the chosen axis, breaking ties by the original index. The first
    /// and last frames stay fixed, and the ones between are spaced at equal center steps.
    /// </summary>
    private Models.AnnotationElement[]? BuildDistributedSelection(
        IReadOnlyList<Models.AnnotationElement> selectedAnnotations,
        IReadOnlyList<Rect> selectionFrames,
        bool isHorizontal)
    {
        var orderedSelections = selectedAnnotations
            .Select((annotation, index) => new OrderedSelection(index, annotation, selectionFrames[index]))
            .OrderBy(selection => isHorizontal ? GetFrameCenterX(selection.Frame) : GetFrameCenterY(selection.Frame))
            .ThenBy(selection => selection.Index)
            .ToArray();

        // With fewer than three annotations there are only endpoints and nothing between them to
        // move, so the result is always null.
        if (orderedSelections.Length < 3)
        {
            return null;
        }

        var firstCenter = isHorizontal
            ? GetFrameCenterX(orderedSelections[0].Frame)
            : GetFrameCenterY(orderedSelections[0].Frame);
        var lastCenter = isHorizontal
            ? GetFrameCenterX(orderedSelections[^1].Frame)
            : GetFrameCenterY(orderedSelections[^1].Frame);
        // Example: centers 0, 10 and 60 give a step of (60 - 0) / 2 = 30. The middle target is 30,
        // so that annotation moves by +20.
        var step = (lastCenter - firstCenter) / (orderedSelections.Length - 1);
        // The copy stays in the original selection order. Writes go to selection.Index, so the
        // result remains parallel to the input.
        var updated = selectedAnnotations.ToArray();
        var changed = false;

        // The loop skips the first and last sorted entries, because they define the span.
        for (var index = 1; index < orderedSelections.Length - 1; index++)
        {
            var selection = orderedSelections[index];
            var currentCenter = isHorizontal
                ? GetFrameCenterX(selection.Frame)
                : GetFrameCenterY(selection.Frame);
            var targetCenter = firstCenter + step * index;
            var delta = isHorizontal
                ? new Vector(targetCenter - currentCenter, 0)
                : new Vector(0, targetCenter - currentCenter);

            if (!IsMeaningfulTranslation(delta))
            {
                continue;
            }

            updated[selection.Index] = _annotationSelectionService.Translate(selection.Annotation, delta);
            changed = true;
        }

        return changed ? updated : null;
    }

    /// <summary>
    /// A null target leaves that dimension alone. A change is counted only when
    /// NormalizeAnnotationSize returns a different instance from the one passed in.
    /// </summary>
    private Models.AnnotationElement[]? BuildSizeNormalizedSelection(
        IReadOnlyList<Models.AnnotationElement> selectedAnnotations,
        double? targetWidth = null,
        double? targetHeight = null)
    {
        var updated = selectedAnnotations.ToArray();
        var changed = false;

        for (var index = 0; index < selectedAnnotations.Count; index++)
        {
            var annotation = selectedAnnotations[index];
            var normalized = NormalizeAnnotationSize(annotation, targetWidth, targetHeight);
            updated[index] = normalized;
            changed |= !ReferenceEquals(annotation, normalized);
        }

        return changed ? updated : null;
    }

    /// <summary>
    /// When the frame is empty, the fixed offset is used on both axes without checking the surface.
    /// </summary>
    private Vector ResolveDuplicateOffset(Models.AnnotationElement annotation)
    {
        var frame = _annotationSelectionService.GetSelectionFrame(annotation);
        if (frame.IsEmpty)
        {
            return new Vector(DuplicateSelectionOffset, DuplicateSelectionOffset);
        }

        return new Vector(
            ResolveDuplicateAxisOffset(frame.Left, frame.Right, _viewModel.Workspace.CaptureSurfaceWidth),
            ResolveDuplicateAxisOffset(frame.Top, frame.Bottom, _viewModel.Workspace.CaptureSurfaceHeight));
    }

    /// <summary>
    /// Prefers a forward offset when the copy's end stays within the surface, and otherwise a
    /// backward offset when its start stays at or above 0. Failing both, it shifts forward by
    /// whatever room is left. Example: surface 100, start 5, end 98, and an offset larger than 5
    /// gives +2. With end at 100 it gives -5, moving the copy to start at 0.
    /// </summary>
    private static double ResolveDuplicateAxisOffset(double start, double end, double surfaceLength)
    {
        // A non-positive surface length gives no bounds to check, so the forward offset is used.
        if (surfaceLength <= 0)
        {
            return DuplicateSelectionOffset;
        }

        if (end + DuplicateSelectionOffset <= surfaceLength)
        {
            return DuplicateSelectionOffset;
        }

        if (start - DuplicateSelectionOffset >= 0)
        {
            return -DuplicateSelectionOffset;
        }

        var positiveClearance = surfaceLength - end;
        if (positiveClearance > 0)
        {
            return positiveClearance;
        }

        // If start is at or below 0 and end is at or beyond the surface, the copy cannot be moved
        // inward on this axis, so the offset is 0.
        var negativeClearance = -start;
        return negativeClearance < 0 ? negativeClearance : 0;
    }

    private static bool IsDistributionOperation(EditorSelectionArrangeOperation operation)
    {
        return operation is
            EditorSelectionArrangeOperation.DistributeHorizontal or
            EditorSelectionArrangeOperation.DistributeVertical;
    }

    private static bool IsSizeNormalizationOperation(EditorSelectionArrangeOperation operation)
    {
        return operation is
            EditorSelectionArrangeOperation.SameWidth or
            EditorSelectionArrangeOperation.SameHeight or
            EditorSelectionArrangeOperation.SameSize;
    }

    /// <summary>
    /// Distribution needs three annotations; every other arrange operation needs two.
    /// </summary>
    private static int GetRequiredSelectionCount(EditorSelectionArrangeOperation operation)
    {
        return IsDistributionOperation(operation) ? 3 : 2;
    }

    /// <summary>
    /// For size operations, only annotations of resizable types count. For example, a selection of
    /// three where only two are resizable counts as two.
    /// </summary>
    private static int GetApplicableArrangeSelectionCount(
        EditorSelectionArrangeOperation operation,
        IReadOnlyList<Models.AnnotationElement> selectedAnnotations)
    {
        if (!IsSizeNormalizationOperation(operation))
        {
            return selectedAnnotations.Count;
        }

        return selectedAnnotations.Count(SupportsSizeNormalization);
    }

    /// <summary>
    /// Movement of at least 0.001 on either axis counts; anything smaller is treated as no change.
    /// </summary>
    private static bool IsMeaningfulTranslation(Vector delta)
    {
        return Math.Abs(delta.X) >= 0.001 ||
               Math.Abs(delta.Y) >= 0.001;
    }

    /// <summary>
    /// Size operations get their own "resizable" wording. The others build the sentence from an
    /// object label and an "aligning" or "distributing" verb.
    /// </summary>
    private string BuildSelectionRequirementMessage(EditorSelectionArrangeOperation operation, int requiredSelectionCount)
    {
        if (IsSizeNormalizationOperation(operation))
        {
            return _host.ActiveMotionSession is not null
                ? $"Select at least {requiredSelectionCount} resizable markup objects on the current motion frame before matching their size."
                : $"Select at least {requiredSelectionCount} resizable annotation objects before matching their size.";
        }

        var selectionLabel = _host.ActiveMotionSession is not null
            ? "markup objects on the current motion frame"
            : "annotation objects";
        var actionLabel = IsDistributionOperation(operation) ? "distributing" : "aligning";

        return $"Select at least {requiredSelectionCount} {selectionLabel} before {actionLabel} them.";
    }

    /// <summary>
    /// The default arm covers all six align operations.
    /// </summary>
    private string BuildNoOpArrangeMessage(EditorSelectionArrangeOperation operation)
    {
        return operation switch
        {
            EditorSelectionArrangeOperation.SameWidth => _host.ActiveMotionSession is not null
                ? "The selected resizable markup objects on the current motion frame already match the primary width."
                : "The selected resizable annotation objects already match the primary width.",
            EditorSelectionArrangeOperation.SameHeight => _host.ActiveMotionSession is not null
                ? "The selected resizable markup objects on the current motion frame already match the primary height."
                : "The selected resizable annotation objects already match the primary height.",
            EditorSelectionArrangeOperation.SameSize => _host.ActiveMotionSession is not null
                ? "The selected resizable markup objects on the current motion frame already match the primary size."
                : "The selected resizable annotation objects already match the primary size.",
            EditorSelectionArrangeOperation.DistributeHorizontal => _host.ActiveMotionSession is not null
                ? "The selected markup objects on the current motion frame are already distributed horizontally."
                : "The selected annotation objects are already distributed horizontally.",
            EditorSelectionArrangeOperation.DistributeVertical => _host.ActiveMotionSession is not null
                ? "The selected markup objects on the current motion frame are already distributed vertically."
                : "The selected annotation objects are already distributed vertically.",
            _ => _host.ActiveMotionSession is not null
                ? "The selected markup objects on the current motion frame are already aligned."
                : "The selected annotation objects are already aligned.",
        };
    }

    /// <summary>
    /// Wording mirrors the no-op messages and adds the motion-frame phrase when a motion session is
    /// active.
    /// </summary>
    private string BuildArrangeSuccessMessage(EditorSelectionArrangeOperation operation)
    {
        return operation switch
        {
            EditorSelectionArrangeOperation.SameWidth => _host.ActiveMotionSession is not null
                ? "Matched the selected markup objects to the primary width on the current motion frame."
                : "Matched the selected annotation objects to the primary width.",
            EditorSelectionArrangeOperation.SameHeight => _host.ActiveMotionSession is not null
                ? "Matched the selected markup objects to the primary height on the current motion frame."
                : "Matched the selected annotation objects to the primary height.",
            EditorSelectionArrangeOperation.SameSize => _host.ActiveMotionSession is not null
                ? "Matched the selected markup objects to the primary size on the current motion frame."
                : "Matched the selected annotation objects to the primary size.",
            EditorSelectionArrangeOperation.DistributeHorizontal => _host.ActiveMotionSession is not null
                ? "Distributed the selected markup objects horizontally on the current motion frame."
                : "Distributed the selected annotation objects horizontally.",
            EditorSelectionArrangeOperation.DistributeVertical => _host.ActiveMotionSession is not null
                ? "Distributed the selected markup objects vertically on the current motion frame."
                : "Distributed the selected annotation objects vertically.",
            _ => _host.ActiveMotionSession is not null
                ? "Aligned the selected markup objects on the current motion frame."
                : "Aligned the selected annotation objects.",
        };
    }

    /// <summary>
    /// Picks singular or plural first, then motion-frame or plain wording.
    /// </summary>
    private string BuildNudgeSuccessMessage(int selectionCount)
    {
        return selectionCount == 1
            ? _host.ActiveMotionSession is not null
                ? "Nudged the selected markup object on the current motion frame."
                : "Nudged the selected annotation object."
            : _host.ActiveMotionSession is not null
                ? "Nudged the selected markup objects on the current motion frame."
                : "Nudged the selected annotation objects.";
    }

    private static double GetFrameCenterX(Rect frame)
    {
        return frame.Left + frame.Width / 2;
    }

    private static double GetFrameCenterY(Rect frame)
    {
        return frame.Top + frame.Height / 2;
    }

    /// <summary>
    /// The primary frame comes from the stored primary selection when the given list contains it,
    /// and otherwise from the last item. An empty list would make the [^1] index throw.
    /// </summary>
    private Rect GetPrimarySelectionFrame(IReadOnlyList<Models.AnnotationElement> selectedAnnotations)
    {
        var primarySelection = _selectedAnnotation is not null && selectedAnnotations.Contains(_selectedAnnotation)
            ? _selectedAnnotation
            : selectedAnnotations[^1];

        return _annotationSelectionService.GetSelectionFrame(primarySelection);
    }

    /// <summary>
    /// Only these seven annotation types count as resizable for the size-matching operations.
    /// </summary>
    private static bool SupportsSizeNormalization(Models.AnnotationElement annotation)
    {
        return annotation is Models.RectangleAnnotation or
            Models.SpotlightAnnotation or
            Models.CalloutAnnotation or
            Models.TextAnnotation or
            Models.GlyphStampAnnotation or
            Models.NumberedStepAnnotation or
            Models.RedactionAnnotation;
    }

    /// <summary>
    /// Uses the same builder as the reorder command, so the query and the action agree on whether
    /// anything would move.
    /// </summary>
    private bool CanReorderSelectedAnnotations(bool moveToFront)
    {
        if (_selectedAnnotations.Count == 0)
        {
            return false;
        }

        return BuildReorderedSelection(_selectedAnnotations, moveToFront) is not null;
    }

    /// <summary>
    /// Any draft annotation is cancelled before the selection is inspected.
    /// </summary>
    private void ReorderSelectedAnnotations(bool moveToFront)
    {
        CancelDraftAnnotation();
        if (_selectedAnnotations.Count == 0)
        {
            _host.ApplyWorkflowStatus(new Models.WorkflowStatus(
                "Ready",
                moveToFront
                    ? "Select annotation objects before bringing them to the front."
                    : "Select annotation objects before sending them to the back."));
            return;
        }

        // Both a null builder result and a rejection from the session service are reported as the
        // selection already being at the front or back.
        var reordered = BuildReorderedSelection(_selectedAnnotations, moveToFront);
        if (reordered is null || !_annotationSessionService.Reorder(reordered))
        {
            _host.ApplyWorkflowStatus(new Models.WorkflowStatus(
                "Ready",
                moveToFront
                    ? "The selected annotation objects are already at the front."
                    : "The selected annotation objects are already at the back."));
            return;
        }

        // The selection is re-applied with the same instances, so state derived from it is
        // recomputed after the order change.
        SetSelectedAnnotations(_selectedAnnotations, _selectedAnnotation);
        RefreshState();
        _host.MarkStillSessionDirty();
        _host.ApplyWorkflowStatus(new Models.WorkflowStatus(
            "Markup",
            moveToFront
                ? _selectedAnnotations.Count == 1
                    ? "Brought the selected annotation object to the front."
                    : "Brought the selected annotation objects to the front."
                : _selectedAnnotations.Count == 1
                    ? "Sent the selected annotation object to the back."
                    : "Sent the selected annotation objects to the back."));
    }
}
