/*
 * Turns viewport pointer input into annotation edits. Selection drags move or resize one
 * annotation through a preview, and the session copy is only replaced when the drag ends. Tool
 * drags build draft annotations for the selected tool and commit them to the annotation session,
 * and single clicks create flood-fill annotations from the last captured image. Committed
 * annotations pass to HandleCommittedAnnotationCore, which switches back to the Select tool and
 * selects the new item. Creation paths filter their results through IsMeaningfulAnnotation so tiny
 * or empty shapes are dropped, and the style catalog is rebuilt while keeping the chosen family
 * and style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Dallario.Editor.Controls;
using Dallario.Models;

namespace Dallario;

// Inline annotation editing controller: viewport interaction host and annotation lifecycle.
internal sealed partial class EditorAnnotationController : IEditorViewportAnnotationInteractionHost, IEditorMotionAnnotationSink
{
    /// <summary>
    /// Starts a drag. It is a resize when exactly one annotation is selected and the point lands on
    /// one of its handles. Otherwise it moves whatever annotation is hit, or clears the selection
    /// on a miss.
    /// </summary>
    void IEditorViewportAnnotationInteractionHost.BeginSelectionInteraction(Point point)
    {
        // Any draft in progress is discarded first so a selection press never leaves a half-drawn
        // shape behind.
        CancelDraftAnnotation();

        var resizeHandle = default(AnnotationResizeHandle);
        // Handles are checked before hit testing, so a handle lying over another annotation still
        // resizes the selected one.
        if (_selectedAnnotations.Count == 1 &&
            _selectedAnnotation is not null &&
            _annotationSelectionService.TryGetResizeHandle(_selectedAnnotation, point, out resizeHandle))
        {
            // The press point and the untouched origin annotation are stored so each later move
            // builds its preview from the origin, not from the previous preview, and errors do not
            // add up.
            _selectionDragStart = point;
            _selectionDragOriginAnnotation = _selectedAnnotation;
            _selectionInteractionMode = EditorAnnotationSelectionInteractionMode.Resize;
            _activeResizeHandle = resizeHandle;
            _isSelectionDragActive = true;
            _viewModel.Annotation.IsSelectionDragActive = true;
            // Pointer capture keeps move events reaching the viewport even if the pointer leaves
            // it mid-drag; EndSelectionInteraction releases it.
            _viewportShell.CaptureAnnotationPointer();
            UpdateSelectionHoverCursor(point);
            return;
        }

        var hitAnnotation = _annotationSelectionService.HitTest(_annotationSessionService.Annotations, point);

        if (hitAnnotation is null)
        {
            // A miss clears the selection and reports status without starting a drag, so a later
            // EndSelectionInteraction returns at its guard.
            ClearSelection();
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "No annotation is selected."));
            return;
        }

        _selectionDragStart = point;
        _selectionDragOriginAnnotation = hitAnnotation;
        _selectionInteractionMode = EditorAnnotationSelectionInteractionMode.Move;
        // Move mode has no handle, so the handle is reset to keep a stale resize handle from
        // leaking into later drags.
        _activeResizeHandle = default;
        _isSelectionDragActive = true;
        _viewModel.Annotation.IsSelectionDragActive = true;
        // The hit annotation is selected before the drag, so a press on an unselected annotation
        // selects and moves it in one gesture.
        SetSelectedAnnotation(hitAnnotation);
        _viewportShell.CaptureAnnotationPointer();
        UpdateSelectionHoverCursor(point);
    }

    /// <summary>
    /// Builds a preview of the moved or resized annotation from the origin and the current point;
    /// the session's annotation stays unchanged until the drag ends.
    /// </summary>
    void IEditorViewportAnnotationInteractionHost.UpdateSelectionInteraction(Point point)
    {
        if (!_isSelectionDragActive || _selectionDragOriginAnnotation is null || _selectedAnnotation is null)
        {
            return;
        }

        var delta = point - _selectionDragStart;
        // Movements under half a unit on both axes are ignored. For example, a delta of (0.3, 0.4)
        // makes no preview, so a click without a real drag commits nothing.
        if (Math.Abs(delta.X) < 0.5 && Math.Abs(delta.Y) < 0.5)
        {
            return;
        }

        // Resize works from the absolute pointer position against the chosen handle, while Move
        // shifts the origin by the total delta since the press.
        var previewAnnotation = _selectionInteractionMode == EditorAnnotationSelectionInteractionMode.Resize
            ? _annotationSelectionService.Resize(_selectionDragOriginAnnotation, _activeResizeHandle, point)
            : _annotationSelectionService.Translate(_selectionDragOriginAnnotation, delta);

        // A preview below the minimum size is dropped and the last valid preview stays, so a
        // resize cannot shrink an annotation into one IsMeaningfulAnnotation would reject.
        if (!IsMeaningfulAnnotation(previewAnnotation))
        {
            return;
        }

        Annotation.SelectionPreviewAnnotation = previewAnnotation;
        // The selection frame follows the preview rather than the stored annotation, so the
        // handles track the shape while dragging.
        ApplyAnnotationSelectionFrameState(_annotationInteractionService.CreateSelectionState(previewAnnotation, Annotation.SelectedTool));
        UpdateSelectionHoverCursor(point);
    }

    void IEditorViewportAnnotationInteractionHost.UpdateSelectionHoverCursor(Point point) => UpdateSelectionHoverCursor(point);

    /// <summary>
    /// Finishes a drag. It commits the preview into the session when one exists that differs from
    /// the origin, otherwise just reselects, then clears all drag state.
    /// </summary>
    void IEditorViewportAnnotationInteractionHost.EndSelectionInteraction()
    {
        if (!_isSelectionDragActive)
        {
            return;
        }

        // Drag flags are cleared and capture is released before the commit, so a repeated end call
        // returns at the guard.
        _isSelectionDragActive = false;
        Annotation.IsSelectionDragActive = false;
        _viewportShell.ReleaseAnnotationPointerCapture();

        var previewAnnotation = Annotation.SelectionPreviewAnnotation;
        // Reference inequality with the origin means at least one preview was produced; a click
        // without movement falls through to the else branch.
        if (previewAnnotation is not null &&
            _selectionDragOriginAnnotation is not null &&
            !ReferenceEquals(previewAnnotation, _selectionDragOriginAnnotation) &&
            _selectedAnnotation is not null &&
            previewAnnotation is not null)
        {
            // Replace is keyed on the currently selected annotation. Only when the session accepts
            // the swap does the preview become the selection and the still session get marked
            // dirty.
            if (_annotationSessionService.Replace(_selectedAnnotation, previewAnnotation))
            {
                SetSelectedAnnotation(previewAnnotation);
                _host.ApplyWorkflowStatus(new WorkflowStatus(
                    "Markup",
                    _selectionInteractionMode == EditorAnnotationSelectionInteractionMode.Resize
                        ? "Resized the selected annotation."
                        : "Moved the selected annotation."));
                _host.MarkStillSessionDirty();
            }
        }
        else if (_selectedAnnotation is not null)
        {
            // Reselecting the same annotation refreshes selection state after a press that moved
            // nothing.
            SetSelectedAnnotation(_selectedAnnotation);
            _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", "Selected an existing annotation."));
        }

        // Drag state is reset on every path so the next press makes a fresh Move or Resize
        // decision.
        _selectionDragOriginAnnotation = null;
        Annotation.SelectionPreviewAnnotation = null;
        _selectionInteractionMode = EditorAnnotationSelectionInteractionMode.None;
        _activeResizeHandle = default;
        UpdateAnnotationInputCursor();
    }

    bool IEditorViewportAnnotationInteractionHost.PrepareContextSelection(Point point) => PrepareContextSelection(point);

    void IEditorViewportAnnotationInteractionHost.EraseAnnotationAt(Point point) => EraseAnnotationAt(point);

    /// <summary>
    /// Builds a throwaway preview for the selected tool from the press point and the current
    /// pointer; nothing is added to the session. Pen drafts hold only the two endpoints here, and
    /// the full stroke preview comes from UpdateDraftStroke.
    /// </summary>
    AnnotationElement IEditorViewportAnnotationInteractionHost.CreateDraftAnnotation(Point dragStart, Point currentPosition)
    {
        var style = Annotation.SelectedStyle;
        // Without a selected style no tool can build anything, so the caller gets null.
        if (style is null)
        {
            return null;
        }

        // Tools with no arm here, such as Select, yield null and no draft is shown.
        return Annotation.SelectedTool switch
        {
            AnnotationTool.Pen => new StrokeAnnotation(style, [dragStart, currentPosition]),
            AnnotationTool.Rectangle => RectangleAnnotation.FromPoints(style, dragStart, currentPosition),
            AnnotationTool.Arrow => new ArrowAnnotation(style, dragStart, currentPosition),
            AnnotationTool.Text => CreateTextAnnotation(style, dragStart, currentPosition),
            AnnotationTool.GlyphStamp => CreateGlyphStampAnnotation(style, dragStart, currentPosition),
            AnnotationTool.Callout => CreateCalloutAnnotation(style, dragStart, currentPosition),
            AnnotationTool.Magnify => CreateMagnifyAnnotation(style, dragStart, currentPosition),
            AnnotationTool.NumberedStep => CreateNumberedStepAnnotation(style, dragStart, currentPosition),
            AnnotationTool.Redaction => CreateRedactionAnnotation(style, dragStart, currentPosition),
            AnnotationTool.Spotlight => CreateSpotlightAnnotation(style, dragStart, currentPosition),
            _ => null
        };
    }

    /// <summary>
    /// Returns a stroke preview made of the points gathered so far plus the current position. The
    /// current position is appended only when it differs by at least half a unit from the last
    /// point.
    /// </summary>
    AnnotationElement IEditorViewportAnnotationInteractionHost.UpdateDraftStroke(
        Point currentPosition,
        IReadOnlyList<Point> draftStrokePoints)
    {
        var style = Annotation.SelectedStyle;
        if (style is null || draftStrokePoints.Count == 0)
        {
            return null;
        }

        // The caller's list is copied so appending never changes the collected stroke points.
        var points = draftStrokePoints.ToList();
        if (points.Count == 0 || IsMeaningfullyDifferent(points[^1], currentPosition))
        {
            points.Add(currentPosition);
        }

        return new StrokeAnnotation(style, points);
    }

    /// <summary>
    /// Builds the final annotation for the selected tool, adds it to the annotation session and
    /// marks the still session dirty. It returns null and adds nothing when there is no style, no
    /// matching tool, or the result is too small.
    /// </summary>
    AnnotationElement IEditorViewportAnnotationInteractionHost.CommitDraftAnnotation(
        Point dragStart,
        Point currentPosition,
        IReadOnlyList<Point> draftStrokePoints)
    {
        var style = Annotation.SelectedStyle;
        if (style is null)
        {
            return null;
        }

        AnnotationElement annotation = Annotation.SelectedTool switch
        {
            AnnotationTool.Pen when draftStrokePoints is { Count: > 0 } =>
                new StrokeAnnotation(style, BuildCommittedStrokePoints(draftStrokePoints, currentPosition)),
            AnnotationTool.Rectangle => RectangleAnnotation.FromPoints(style, dragStart, currentPosition),
            AnnotationTool.Arrow => new ArrowAnnotation(style, dragStart, currentPosition),
            AnnotationTool.Text => CreateTextAnnotation(style, dragStart, currentPosition),
            AnnotationTool.GlyphStamp => CreateGlyphStampAnnotation(style, dragStart, currentPosition),
            AnnotationTool.Callout => CreateCalloutAnnotation(style, dragStart, currentPosition),
            AnnotationTool.Magnify => CreateMagnifyAnnotation(style, dragStart, currentPosition),
            AnnotationTool.NumberedStep => CreateNumberedStepAnnotation(style, dragStart, currentPosition),
            AnnotationTool.Redaction => CreateRedactionAnnotation(style, dragStart, currentPosition),
            AnnotationTool.Spotlight => CreateSpotlightAnnotation(style, dragStart, currentPosition),
            _ => null
        };

        // Size filtering happens before Add, so a click that yields, say, a 2 by 2 rectangle never
        // reaches the session.
        if (!IsMeaningfulAnnotation(annotation))
        {
            return null;
        }

        _annotationSessionService.Add(annotation);
        _host.MarkStillSessionDirty();
        return annotation;
    }

    /// <summary>
    /// Handles single-click tools by flood filling the last captured image from the clicked point.
    /// It is refused during motion review and reports a status when no region matched.
    /// </summary>
    AnnotationElement IEditorViewportAnnotationInteractionHost.CommitPointAnnotation(Point point)
    {
        var style = Annotation.SelectedStyle;
        var image = _viewModel.Workspace.LastCaptureImage;
        if (style is null || image is null)
        {
            return null;
        }

        if (_host.ActiveMotionSession is not null)
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus(
                "Ready",
                "Fill is available for still captures only. Leave motion review before filling a region."));
            return null;
        }

        // Tolerance is read from the annotation view state at commit time, so a change to it
        // affects only later fills.
        var annotation = _floodFillAnnotationFactoryService.TryCreate(
            image,
            point,
            style,
            Annotation.FloodFillTolerance);
        // The default arm of IsMeaningfulAnnotation also rejects a null result, so a failed fill
        // and an empty fill get the same message.
        if (!IsMeaningfulAnnotation(annotation))
        {
            _host.ApplyWorkflowStatus(new WorkflowStatus("Ready", "No contiguous region matched the selected fill point."));
            return null;
        }

        _annotationSessionService.Add(annotation);
        _host.MarkStillSessionDirty();
        return annotation;
    }

    /// <summary>
    /// Uses the same append rule as UpdateDraftStroke, but an empty input comes back as an empty
    /// list instead of null.
    /// </summary>
    private static IReadOnlyList<Point> BuildCommittedStrokePoints(
        IReadOnlyList<Point> draftStrokePoints,
        Point currentPosition)
    {
        var points = draftStrokePoints.ToList();
        if (points.Count == 0)
        {
            return points;
        }

        if (IsMeaningfullyDifferent(points[^1], currentPosition))
        {
            points.Add(currentPosition);
        }

        return points;
    }

    /// <summary>
    /// Null means the commit was rejected, so the tool and the selection stay as they are.
    /// </summary>
    void IEditorViewportAnnotationInteractionHost.HandleCommittedAnnotation(AnnotationElement committedAnnotation)
    {
        if (committedAnnotation is null)
        {
            return;
        }

        HandleCommittedAnnotationCore(committedAnnotation);
    }

    /// <summary>
    /// After a successful commit the tool returns to Select and the new annotation becomes the
    /// selection, so the next press edits it instead of drawing another shape.
    /// </summary>
    private void HandleCommittedAnnotationCore(AnnotationElement committedAnnotation)
    {
        ArgumentNullException.ThrowIfNull(committedAnnotation);

        // Clearing the preview first stops a leftover selection preview from being drawn over the
        // new annotation.
        Annotation.SelectionPreviewAnnotation = null;
        Annotation.SelectedTool = AnnotationTool.Select;
        SyncAnnotationToolButtons();
        UpdateAnnotationInputCursor();
        SetSelectedAnnotation(committedAnnotation);
        RefreshState();
        // Text-bearing annotations move focus to the text editor so the default text can be
        // replaced at once.
        if (committedAnnotation is CalloutAnnotation or TextAnnotation)
        {
            _host.FocusAnnotationTextEditor();
        }

        // Types without their own arm, such as rectangles or arrows, get the generic message.
        var statusMessage = committedAnnotation switch
        {
            TextAnnotation => "Placed a plain text label on the current capture.",
            GlyphStampAnnotation => "Placed one emoji/glyph stamp on the current capture.",
            MagnifyAnnotation => "Added a magnified inset on the current capture.",
            SpotlightAnnotation => "Added a spotlight focus region on the current capture.",
            FloodFillAnnotation => "Filled a contiguous region on the current capture.",
            _ => "Annotation added to the current capture."
        };

        _host.ApplyWorkflowStatus(new WorkflowStatus("Markup", statusMessage));
    }

    /// <summary>
    /// Holds the minimum sizes that decide whether a created or previewed annotation is kept; null
    /// and any unlisted type count as not meaningful. For example, an arrow of length 7 is rejected
    /// and one of length 8 is kept, and a stroke needs at least two points.
    /// </summary>
    private static bool IsMeaningfulAnnotation(AnnotationElement annotation) => annotation switch
    {
        StrokeAnnotation stroke => stroke.PointCount >= 2,
        RectangleAnnotation rectangle => rectangle.Width >= 4 && rectangle.Height >= 4,
        ArrowAnnotation arrow => arrow.Length >= 8,
        TextAnnotation textAnnotation => textAnnotation.Width >= DefaultMagnifyGap && textAnnotation.Height >= 14,
        GlyphStampAnnotation glyphStamp => glyphStamp.Width >= DuplicateSelectionOffset && glyphStamp.Height >= DuplicateSelectionOffset,
        CalloutAnnotation calloutAnnotation => calloutAnnotation.Width >= 48 && calloutAnnotation.Height >= DefaultMagnifyGap,
        MagnifyAnnotation magnifyAnnotation =>
            magnifyAnnotation.SourceWidth >= 12 &&
            magnifyAnnotation.SourceHeight >= 12 &&
            magnifyAnnotation.DisplayWidth >= 48 &&
            magnifyAnnotation.DisplayHeight >= 48,
        NumberedStepAnnotation stepAnnotation => stepAnnotation.Size >= DuplicateSelectionOffset,
        RedactionAnnotation redaction => redaction.Width >= 6 && redaction.Height >= 6,
        SpotlightAnnotation spotlightAnnotation => spotlightAnnotation.Width >= 12 && spotlightAnnotation.Height >= 12,
        FloodFillAnnotation floodFillAnnotation => floodFillAnnotation.PixelWidth > 0 &&
                                                   floodFillAnnotation.PixelHeight > 0 &&
                                                   floodFillAnnotation.Runs.Count > 0,
        _ => false
    };

    /// <summary>
    /// A shift of half a unit on either axis counts as a real move: (10, 10) to (10.4, 10.3) is the
    /// same point, while (10, 10) to (10.5, 10) is different.
    /// </summary>
    private static bool IsMeaningfullyDifferent(Point previous, Point current) =>
        Math.Abs(previous.X - current.X) >= 0.5 ||
        Math.Abs(previous.Y - current.Y) >= 0.5;

    /// <summary>
    /// A drag under 12 units on both axes counts as a click and gets a default-sized callout at the
    /// press point, trimmed to the room left on the capture surface. A larger drag spans the
    /// dragged box.
    /// </summary>
    private CalloutAnnotation CreateCalloutAnnotation(AnnotationStyle style, Point start, Point end)
    {
        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);
        if (width < 12 && height < 12)
        {
            // The room to the right (surface width minus start X) is capped at the default width
            // but never goes below DefaultTextLabelHeight, so a click near the right edge still
            // gets that minimum width even if it overhangs.
            var calloutWidth = Math.Min(
                DefaultCalloutWidth,
                Math.Max(DefaultTextLabelHeight, _viewModel.Workspace.CaptureSurfaceWidth - start.X));
            var calloutHeight = Math.Min(
                DefaultCalloutHeight,
                Math.Max(28, _viewModel.Workspace.CaptureSurfaceHeight - start.Y));
            // Negative press coordinates are clamped to zero, and without a chosen variant the
            // callout is a box.
            return new CalloutAnnotation(
                style,
                Math.Max(0, start.X),
                Math.Max(0, start.Y),
                calloutWidth,
                calloutHeight,
                DefaultCalloutText,
                _selectedCalloutVariant ?? CalloutVariant.Box);
        }

        return CalloutAnnotation.FromPoints(style, start, end, DefaultCalloutText, _selectedCalloutVariant ?? CalloutVariant.Box);
    }

    /// <summary>
    /// Uses the same click-versus-drag rule as callouts: a click gives a default label at least 48
    /// wide, trimmed to the remaining surface. On a 1000-wide surface a click at x = 980 leaves 20,
    /// so Math.Max gives 48 and the width becomes the smaller of DefaultTextLabelWidth and 48.
    /// </summary>
    private TextAnnotation CreateTextAnnotation(AnnotationStyle style, Point start, Point end)
    {
        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);
        if (width < 12 && height < 12)
        {
            var textWidth = Math.Min(DefaultTextLabelWidth, Math.Max(48, _viewModel.Workspace.CaptureSurfaceWidth - start.X));
            var textHeight = Math.Min(
                DefaultTextLabelHeight,
                Math.Max(DefaultMagnifyGap, _viewModel.Workspace.CaptureSurfaceHeight - start.Y));
            return new TextAnnotation(
                style,
                Math.Max(0, start.X),
                Math.Max(0, start.Y),
                textWidth,
                textHeight,
                DefaultTextLabelText);
        }

        return TextAnnotation.FromPoints(style, start, end, DefaultTextLabelText);
    }

    /// <summary>
    /// A click gives a square stamp whose side is the default size, limited by the smaller of the
    /// room to the right of and below the press point. A drag sizes the stamp from the dragged box,
    /// and the key and glyph come from the currently chosen glyph definition.
    /// </summary>
    private GlyphStampAnnotation CreateGlyphStampAnnotation(AnnotationStyle style, Point start, Point end)
    {
        var definition = _selectedGlyphStampDefinition;
        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);
        if (width < 12 && height < 12)
        {
            var size = Math.Min(
                DefaultGlyphStampSize,
                Math.Min(
                    Math.Max(DefaultMagnifyGap, _viewModel.Workspace.CaptureSurfaceWidth - start.X),
                    Math.Max(DefaultMagnifyGap, _viewModel.Workspace.CaptureSurfaceHeight - start.Y)));
            return new GlyphStampAnnotation(
                style,
                Math.Max(0, start.X),
                Math.Max(0, start.Y),
                size,
                size,
                definition.Key,
                definition.Glyph,
                null);
        }

        return GlyphStampAnnotation.FromPoints(style, start, end, definition);
    }

    /// <summary>
    /// Magnify is for still captures only, so during a motion session it returns null and the
    /// commit is dropped. Otherwise the inset combines a source rectangle with a display rectangle
    /// placed beside it.
    /// </summary>
    private MagnifyAnnotation CreateMagnifyAnnotation(
        AnnotationStyle style,
        Point start,
        Point end)
    {
        if (_host.ActiveMotionSession is not null)
        {
            return null;
        }

        var sourceRect = CreateMagnifySourceRect(start, end);
        // A degenerate source, such as a zero-width drag, yields null.
        if (sourceRect.Width <= 0 || sourceRect.Height <= 0)
        {
            return null;
        }

        var displayRect = CreateMagnifyDisplayRect(sourceRect);
        return new MagnifyAnnotation(
            style,
            sourceRect.Left,
            sourceRect.Top,
            sourceRect.Width,
            sourceRect.Height,
            displayRect.Left,
            displayRect.Top,
            displayRect.Width,
            displayRect.Height);
    }

    /// <summary>
    /// A drag under 8 units places a default-sized marker offset 18 units up and left of the press
    /// point, clamped at zero. A larger drag sizes the marker from the dragged box.
    /// </summary>
    private NumberedStepAnnotation CreateNumberedStepAnnotation(AnnotationStyle style, Point start, Point end)
    {
        var dragSize = Math.Max(Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
        if (dragSize < 8)
        {
            return new NumberedStepAnnotation(
                style,
                Math.Max(0, start.X - 18),
                Math.Max(0, start.Y - 18),
                DefaultStepSize,
                GetNextNumberedStepValue(),
                _selectedStepVariant ?? StepMarkerVariant.Number);
        }

        return NumberedStepAnnotation.FromPoints(
            style,
            start,
            end,
            GetNextNumberedStepValue(),
            _selectedStepVariant ?? StepMarkerVariant.Number);
    }

    /// <summary>
    /// Numbers continue from the largest existing step number rather than the count, so after
    /// deleting step 2 of 1, 2, 3 the next step is 4. With no steps DefaultIfEmpty supplies 0, so
    /// the first step is 1.
    /// </summary>
    private int GetNextNumberedStepValue() =>
        _annotationSessionService.Annotations
            .OfType<NumberedStepAnnotation>()
            .Select(annotation => annotation.Number)
            .DefaultIfEmpty(0)
            .Max() + 1;

    /// <summary>
    /// A click gives a square source of the default side, capped by the smaller surface dimension,
    /// centred on the press and clamped inside the surface. A drag uses the dragged box as it is.
    /// </summary>
    private Rect CreateMagnifySourceRect(Point start, Point end)
    {
        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);
        if (width < 12 && height < 12)
        {
            var side = Math.Min(DefaultMagnifySourceSize, Math.Min(_viewModel.Workspace.CaptureSurfaceWidth, _viewModel.Workspace.CaptureSurfaceHeight));
            // For example, with side 100 on an 800-wide surface, a click at x = 20 gives −30 and
            // is clamped to 0, and a click at x = 790 gives 740 and is clamped to 700.
            var left = Math.Clamp(start.X - side / 2d, 0, Math.Max(0, _viewModel.Workspace.CaptureSurfaceWidth - side));
            var top = Math.Clamp(start.Y - side / 2d, 0, Math.Max(0, _viewModel.Workspace.CaptureSurfaceHeight - side));
            return new Rect(left, top, side, side);
        }

        return new Rect(start, end);
    }

    /// <summary>
    /// Scales the source up by at most DefaultMagnifyScale within the maximum display size. It then
    /// places the inset to the right of the source, else to the left, below or above, and as a last
    /// resort against the right edge just below the source, clamped into the surface.
    /// </summary>
    private Rect CreateMagnifyDisplayRect(Rect sourceRect)
    {
        var maxDisplayWidth = Math.Min(
            MaximumMagnifyDisplayWidth,
            Math.Max(MinimumMagnifyDisplaySize, _viewModel.Workspace.CaptureSurfaceWidth - DefaultMagnifyGap));
        var maxDisplayHeight = Math.Min(
            MaximumMagnifyDisplayHeight,
            Math.Max(MinimumMagnifyDisplaySize, _viewModel.Workspace.CaptureSurfaceHeight - DefaultMagnifyGap));
        var scale = Math.Min(
            DefaultMagnifyScale,
            Math.Min(maxDisplayWidth / Math.Max(1, sourceRect.Width), maxDisplayHeight / Math.Max(1, sourceRect.Height)));
        // The scale never drops below 1, so the inset is never smaller than its source even when
        // the size limits would ask for it.
        scale = Math.Max(1, scale);

        var displayWidth = Math.Max(MinimumMagnifyDisplaySize, sourceRect.Width * scale);
        var displayHeight = Math.Max(MinimumMagnifyDisplaySize, sourceRect.Height * scale);
        var surfaceWidth = _viewModel.Workspace.CaptureSurfaceWidth;
        var surfaceHeight = _viewModel.Workspace.CaptureSurfaceHeight;

        // An inset still wider or taller than the surface is shrunk proportionally; for example,
        // 1200 by 600 on a 1000-wide surface becomes 1000 by 500.
        if (displayWidth > surfaceWidth)
        {
            var ratio = surfaceWidth / displayWidth;
            displayWidth = surfaceWidth;
            displayHeight *= ratio;
        }

        if (displayHeight > surfaceHeight)
        {
            var ratio = surfaceHeight / displayHeight;
            displayHeight = surfaceHeight;
            displayWidth *= ratio;
        }

        // The side placements keep the source's top, clamped so the inset's bottom stays within
        // the surface height.
        var rightCandidateX = sourceRect.Right + DefaultMagnifyGap;
        if (rightCandidateX + displayWidth <= surfaceWidth)
        {
            return new Rect(
                rightCandidateX,
                Math.Clamp(sourceRect.Top, 0, Math.Max(0, surfaceHeight - displayHeight)),
                displayWidth,
                displayHeight);
        }

        var leftCandidateX = sourceRect.Left - DefaultMagnifyGap - displayWidth;
        if (leftCandidateX >= 0)
        {
            return new Rect(
                leftCandidateX,
                Math.Clamp(sourceRect.Top, 0, Math.Max(0, surfaceHeight - displayHeight)),
                displayWidth,
                displayHeight);
        }

        var belowCandidateY = sourceRect.Bottom + DefaultMagnifyGap;
        if (belowCandidateY + displayHeight <= surfaceHeight)
        {
            return new Rect(
                Math.Clamp(sourceRect.Left, 0, Math.Max(0, surfaceWidth - displayWidth)),
                belowCandidateY,
                displayWidth,
                displayHeight);
        }

        var aboveCandidateY = sourceRect.Top - DefaultMagnifyGap - displayHeight;
        if (aboveCandidateY >= 0)
        {
            return new Rect(
                Math.Clamp(sourceRect.Left, 0, Math.Max(0, surfaceWidth - displayWidth)),
                aboveCandidateY,
                displayWidth,
                displayHeight);
        }

        // When no side fits, x sits against the right edge (or at 0 when the inset fills the
        // width). Y starts below the source and is pulled back up if it would run past the bottom,
        // so the inset may overlap the source.
        return new Rect(
            Math.Clamp(surfaceWidth - displayWidth, 0, Math.Max(0, surfaceWidth - displayWidth)),
            Math.Clamp(sourceRect.Bottom + DefaultMagnifyGap, 0, Math.Max(0, surfaceHeight - displayHeight)),
            displayWidth,
            displayHeight);
    }

    /// <summary>
    /// Custom styles are loaded before the catalog refresh because the full style list is built
    /// from them.
    /// </summary>
    private void InitializeAnnotationStyles()
    {
        _customAnnotationStyles = _customAnnotationStyleService.Load(_customAnnotationStyleDirectoryOverride);
        RefreshAnnotationStyleCatalog();
    }

    /// <summary>
    /// Rebuilds the style and family lists, then reselects by key: the preferred family, else the
    /// current one, else the first family. A preferred style then wins and pulls its own family
    /// back in if that differs.
    /// </summary>
    private void RefreshAnnotationStyleCatalog(
        string preferredStyleKey = null,
        string preferredFamilyKey = null)
    {
        // Null arguments default to the current selection keys, read before the lists are
        // replaced, so a plain refresh keeps the current choice.
        preferredStyleKey ??= Annotation.SelectedStyle?.Key;
        preferredFamilyKey ??= Annotation.SelectedStyleFamily?.Key;

        Annotation.Styles = _annotationStyleCatalogService.GetAllStyles(_customAnnotationStyles);
        Annotation.StyleFamilies = _annotationStyleCatalogService.GetFamilies(Annotation.Styles);

        // Keys are matched without regard to case, so "Marker" and "marker" pick the same family.
        var selectedFamily = preferredFamilyKey is null
            ? null
            : Annotation.StyleFamilies.FirstOrDefault(
                family => string.Equals(family.Key, preferredFamilyKey, StringComparison.OrdinalIgnoreCase));

        UpdateSelectedAnnotationStyleFamily(() =>
        {
            Annotation.SelectedStyleFamily = selectedFamily ?? Annotation.StyleFamilies.FirstOrDefault();
        });

        // The visible style list is refreshed after each family change, here and again below when
        // the preferred style moves the family.
        RefreshVisibleAnnotationStyles();

        if (preferredStyleKey is not null)
        {
            var selectedStyle = Annotation.Styles.FirstOrDefault(
                style => string.Equals(style.Key, preferredStyleKey, StringComparison.OrdinalIgnoreCase));
            // A preferred key with no matching style leaves the style selection as it was after
            // the family step.
            if (selectedStyle is not null)
            {
                var matchingFamily = Annotation.StyleFamilies.FirstOrDefault(
                    family => string.Equals(family.Key, selectedStyle.FamilyKey, StringComparison.OrdinalIgnoreCase));
                if (matchingFamily is not null && !Equals(Annotation.SelectedStyleFamily, matchingFamily))
                {
                    UpdateSelectedAnnotationStyleFamily(() =>
                    {
                        Annotation.SelectedStyleFamily = matchingFamily;
                    });
                    RefreshVisibleAnnotationStyles();
                }

                UpdateSelectedAnnotationStyle(() =>
                {
                    Annotation.SelectedStyle = selectedStyle;
                });
            }
        }

        UpdateCustomStyleFamilyText();
    }

    private AnnotationStyleFamily GetCurrentAnnotationStyleFamily() =>
        Annotation.SelectedStyleFamily ?? Annotation.StyleFamilies.FirstOrDefault();

    /// <summary>
    /// With no families at all, the label reads "Family: none selected".
    /// </summary>
    private void UpdateCustomStyleFamilyText()
    {
        var currentFamily = GetCurrentAnnotationStyleFamily();
        _commandBarControl.SetCustomStyleFamilyLabel(
            currentFamily is null
                ? "Family: none selected"
                : $"Family: {currentFamily.Label}");
    }

    /// <summary>
    /// Turning fill off in the draft disables the fill editor and shows a transparent preview at
    /// full opacity. With fill on, the preview follows the typed fill colour text.
    /// </summary>
    private void UpdateCustomStyleFillEditorState()
    {
        var hasFill = _commandBarControl.GetCustomStyleEditorDraft().HasFill;
        _commandBarControl.SetCustomStyleFillEditorEnabled(hasFill);
        if (!hasFill)
        {
            _customStyleFillPreviewBrush.Color = Colors.Transparent;
            _customStyleFillPreviewBrush.Opacity = 1;
            return;
        }

        UpdateCustomStyleColorPreview(_commandBarControl.GetCustomStyleFillColorText(), _customStyleFillPreviewBrush, false);
    }
}
